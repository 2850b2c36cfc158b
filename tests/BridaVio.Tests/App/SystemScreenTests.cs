/*
 * Drives the system screens of the running app through the Ui helper. Each test opens one screen
 * in its own window from the shared AppHost, clicks controls or sets fields by name, and answers
 * any dialogs. It then checks the visible controls and the service, vault or file state behind
 * them. The tests share one app through the "App" collection, so those that change the password or
 * the exchange keys put the originals back before they end. Ui.Until polls a condition and returns
 * whether it came true; with a condition that is never true, such as () => false, it acts as a
 * fixed pause.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.App.Screens;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Integration.RuntimeHost;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Tests.Licence;
using Xunit;

namespace BridaVio.Tests.App
{
    // Profile, backup, logs, updates, quick start, signal maintenance, invitations.
    [Collection("App")]
    public class SystemScreenTests
    {
        /// <summary>
        /// xUnit supplies the AppHost through the "App" collection, so every test in that
        /// collection shares one running app and its stored data.
        /// </summary>
        private readonly AppHost _app;
        public SystemScreenTests(AppHost app) { _app = app; }

        [Fact]
        public void UserProfileChangesThePasswordOnlyWithTheCurrentOne()
        {
            var profile = _app.Get<IUserProfileService>();
            var screen = _app.Open<UserProfileScreen>(out var window);
            using (window)
            {
                // Fixed pause that gives the profile screen time to finish loading before its
                // button is clicked.
                Ui.Until(() => false, 2000);
                // Each call makes one password-change attempt. Answering clicks the button and
                // answers dialogs with OK, and the handler fills the ChangePasswordDialog with the
                // given current password and a fixed new one. The call returns the texts Answering
                // collected, which the asserts search for messages.
                Func<string, System.Collections.Generic.List<string>> change = current => Ui.Answering(() => { Ui.Click(Ui.Find<Control>(screen, "btnChangePassword")); Ui.Until(() => false, 2000); }, DialogResult.OK, dialog =>
                {
                    // Any other form that appears, such as a result message, is closed with OK so
                    // the attempt cannot block.
                    if (!(dialog is BridaVio.Futures.App.Dialogs.ChangePasswordDialog)) { dialog.DialogResult = DialogResult.OK; dialog.Close(); return; }
                    Ui.Find<TextField>(dialog, "txtCurrent").Text = current;
                    Ui.Find<TextField>(dialog, "txtNew").Text = "new-vault-pass-2";
                    Ui.Find<TextField>(dialog, "txtConfirm").Text = "new-vault-pass-2";
                    Ui.Click(Ui.Find<Control>(dialog, "btnOk"));
                });

                // The new password goes to the user vault.
                Func<string> vaultPassword = () => TDpapiHelper.mUnprotect(BridaVioNetLibrary.TBridaVioUser.mLoadEncryptedVault(BridaVioNetLibrary.TBridaVioUser.mGetUserVault()).Password);
                // A wrong current password must produce the error text and leave the vault holding
                // the app's original password.
                Assert.Contains(change("wrong-password"), t => t.Contains("Current password is incorrect."));
                Assert.Equal(AppHost.Password, vaultPassword());
                // With the right current password no "incorrect" text appears, and the vault then
                // holds the new value.
                Assert.DoesNotContain(change(AppHost.Password), t => t.Contains("incorrect"));
                Assert.Equal("new-vault-pass-2", vaultPassword());
                // Changes the password back through the service so later tests in the shared app
                // can still log in with AppHost.Password.
                Assert.True(profile.ChangePasswordAsync("new-vault-pass-2", AppHost.Password).Result);
            }
        }

        // The password and Binance key saved from User Profile are the ones in use, at once and after a restart.
        [Fact]
        public void UserProfileUsesTheChangedPasswordAndKeyAtOnceAndAfterRestart()
        {
            var profile = _app.Get<IUserProfileService>();
            var screen = _app.Open<UserProfileScreen>(out var window);
            using (window)
            {
                // Waits until the screen's _loaded field, read by name, turns true before any
                // button is used.
                Assert.True(Ui.Until(() => Ui.Field<bool>(screen, "_loaded")));
                // use clicks the named button and answers dialogs with OK. A dialog that has a
                // btnOk is filled by the given action and then confirmed; one without it, such as
                // a message, is just closed.
                Func<string, Action<Form>, System.Collections.Generic.List<string>> use = (button, fill) =>
                    Ui.Answering(() => { Ui.Click(Ui.Find<Control>(screen, button)); Ui.Until(() => false, 1500); }, DialogResult.OK,
                        dialog => { if (dialog.Controls.Find("btnOk", true).Length == 0) { dialog.Close(); return; } fill(dialog); Ui.Click(Ui.Find<Control>(dialog, "btnOk")); });
                // A login counts as successful when no collected text contains "Login failed.".
                Func<string, bool> login = password => !use("btnLogin", d => Ui.Find<TextField>(d, "txtPassword").Text = password).Any(t => t.Contains("Login failed."));
                // The finally block restores the original password and keys even when an assert
                // fails, because the other tests in the shared app depend on them.
                try
                {
                    // After the change through the service, the new password must log in on the
                    // screen and the old one must not.
                    Assert.True(profile.ChangePasswordAsync(AppHost.Password, "new-vault-pass-3").Result);
                    Assert.True(login("new-vault-pass-3"));
                    Assert.False(login(AppHost.Password));

                    use("btnUpdateKeys", d => { Ui.Find<TextField>(d, "txtApiKey").Text = "new-api-key-9876"; Ui.Find<TextField>(d, "txtSecretKey").Text = "new-secret"; });
                    // The screen must show the new API key right away; only its last digits are
                    // checked.
                    Assert.EndsWith("9876", Ui.Find<TextField>(screen, "txtApiKey").Text);

                    // A fresh licence object from the factory reads the stored user again, which
                    // plays the part of a restart. Its DPAPI-protected password and key must
                    // unprotect to the new values.
                    var restarted = RenlevexLegacyLicenseFactory.Create().BridaVioUser;
                    Assert.Equal("new-vault-pass-3", TDpapiHelper.mUnprotect(restarted.Password));
                    Assert.Equal("new-api-key-9876", TDpapiHelper.mUnprotect(restarted.BAKey));
                }
                finally
                {
                    profile.ChangePasswordAsync("new-vault-pass-3", AppHost.Password).Wait();
                    profile.UpdateBinanceKeysAsync("test-api-key", "test-secret-key").Wait();
                }
            }
        }

        [Fact]
        public void BackupNowWritesABackupAndListsIt()
        {
            var screen = _app.Open<BackupRestoreScreen>(out var window);
            using (window)
            {
                var grid = Ui.Find<DataGridPanel>(screen, "gridHistory");
                Ui.Until(() => false, 1000);
                // The history rows are counted before the click, so backups left by earlier tests
                // or runs do not affect the check.
                int before = Ui.Rows(grid).Count;
                Ui.Click(Ui.Find<Control>(screen, "btnBackup"));
                Assert.True(Ui.Until(() => Ui.Rows(grid).Count == before + 1));
                // The third column of the first row is read as a file path, and that file must
                // exist on disk.
                Assert.True(File.Exists((string)Ui.Rows(grid)[0][2]));
            }
        }

        [Fact]
        public void LogsFiltersByChannelAndSearch()
        {
            var log = _app.Get<IApplicationLogService>();
            // A fresh GUID tag makes both emitted lines unique, so older log lines cannot satisfy
            // the checks.
            var tag = Guid.NewGuid().ToString("N");
            log.Emit(LogChannel.Info, "info " + tag);
            log.Emit(LogChannel.Error, "error " + tag);
            var screen = _app.Open<LogsScreen>(out var window);
            using (window)
            {
                var view = Ui.Find<LogView>(screen, "logView");
                Assert.Contains("info " + tag, view.AllText());
                // Clicking chipInfo hides Info entries while Error entries stay visible.
                Ui.Click(Ui.Find<Control>(screen, "chipInfo"));
                Assert.DoesNotContain("info " + tag, view.AllText());
                Assert.Contains("error " + tag, view.AllText());
                // A second click shows Info entries again, so the search below is tested on its
                // own.
                Ui.Click(Ui.Find<Control>(screen, "chipInfo"));
                Ui.Find<SearchBox>(screen, "searchBox").Query = "info " + tag;
                // With the search set to the info text, exactly one line containing the tag
                // remains, which means the error line is filtered out.
                Assert.Equal(1, view.AllText().Split('\n').Count(l => l.Contains(tag)));
            }
        }

        [Fact]
        public void UpdatesShowsTheNewerVersionTheUpdateServerOffers()
        {
            // A local HttpListener plays the update server that the Updates screen queries.
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://localhost:8095/");
                server.Start();
                // A background loop answers every request with the same JSON offering v99.0. When
                // the listener is stopped or disposed, GetContext throws, and the two empty catch
                // blocks end the loop quietly.
                Task.Run(() =>
                {
                    var body = Encoding.UTF8.GetBytes("{\"version\":\"v99.0\",\"url\":\"BridaVio-99.0.zip\",\"releasedOn\":\"2026-12-01\"}");
                    try
                    {
                        while (server.IsListening)
                        {
                            var ctx = server.GetContext();
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                });
                var screen = _app.Open<UpdatesScreen>(out var window);
                using (window)
                {
                    var badge = Ui.Field<StatusBadge>(screen, "badgeNew");
                    // The badge text is passed as the failure message, so a timeout shows what the
                    // badge held instead.
                    Assert.True(Ui.Until(() => badge.Text == "v99.0"), badge.Text);
                    Assert.Equal("Update available", Ui.Field<ChartCard>(screen, "cardAvailable").Title);
                }
            }
        }

        [Fact]
        public void QuickStartChecksTheUserAndLicenceAndLeadsToTheirScreens()
        {
            var screen = _app.Open<QuickStartScreen>(out var window);
            using (window)
            {
                // In this app state the first step must reach "✓ Done" while the second stays
                // "Pending".
                Assert.True(Ui.Until(() => Ui.Field<StatusBadge>(screen, "badge1").Text == "✓ Done"));
                Assert.Equal("Pending", Ui.Field<StatusBadge>(screen, "badge2").Text);
                // btnGo4 must make the parent ScreenHost show the FuturesControlScreen.
                Ui.Click(Ui.Field<Control>(screen, "btnGo4"));
                Assert.IsType<FuturesControlScreen>(((ScreenHost)screen.Parent).Current);
            }
        }

        [Fact]
        public void SignalMaintenancePreviewCountsTheTrackedSignals()
        {
            // The tracker's count is read before the screen opens. Preview must show it with N0
            // formatting (group separators, no decimals), for example 1234 as "1,234" under an
            // English culture.
            int total = _app.Get<ISignalTracker>().GetAllSignalsAsync().Result.Count;
            var screen = _app.Open<SignalMaintenanceScreen>(out var window);
            using (window)
            {
                var label = Ui.Field<Label>(screen, "lblTotal");
                Ui.Click(Ui.Find<Control>(screen, "btnPreview"));
                Assert.True(Ui.Until(() => label.Text == total.ToString("N0")));
                // Purge is enabled exactly when the candidate label shows something other than
                // "0".
                Assert.Equal(Ui.Field<Label>(screen, "lblCandidates").Text != "0", Ui.Find<Control>(screen, "btnPurge").Enabled);
            }
        }

        [Fact]
        public void InviteFriendSendsTheCodeByMailAndRefusesABadAddress()
        {
            // Mail is written as .eml files into a sink folder. The folder is created first
            // because Directory.GetFiles throws when the directory is missing.
            var sent = LicenceTestSetup.MailSinkFolder();
            Directory.CreateDirectory(sent);
            var screen = _app.Open<InviteFriendScreen>(out var window);
            using (window)
            {
                var email = Ui.Find<TextField>(screen, "txtEmail");
                var result = Ui.Find<Label>(screen, "lblResult");
                var code = Ui.Find<TextField>(screen, "txtCode");
                // Waits until the screen has loaded an invitation code with the RENLEVEX- prefix.
                Assert.True(Ui.Until(() => code.Text.StartsWith("RENLEVEX-")));

                email.Text = "not-an-address";
                Ui.Click(Ui.Find<Control>(screen, "btnSend"));
                // A malformed address is refused at once with a message, and nothing is sent.
                Assert.Equal("Enter a valid email address.", result.Text);

                email.Text = "friend@localhost";
                Ui.Click(Ui.Find<Control>(screen, "btnSend"));
                // Sending may take up to 30 seconds, and the result label starts with "✓" on
                // success.
                Assert.True(Ui.Until(() => result.Text.StartsWith("✓"), 30000), result.Text);
                // Some .eml file in the sink must contain both the invitation code and the
                // recipient address.
                Assert.True(Ui.Until(() => Directory.GetFiles(sent, "*.eml").Any(f => File.ReadAllText(f).Contains(code.Text) && File.ReadAllText(f).Contains("friend@localhost"))));
            }
        }
    }
}
