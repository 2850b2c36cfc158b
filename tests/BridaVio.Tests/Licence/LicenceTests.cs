/*
 * xUnit facts that walk the licence path: the installer's config binding the installation, the
 * encrypted user vault and its password-guarded licence update, refusal of local licence files
 * that do not validate, sending an alert mail, and one round of licence monitoring with no mail to
 * find. Each fact builds its own folders, user and manager through LicenceTestSetup, so the facts
 * share nothing on disk except the mail sink folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVioNetLibrary;
using TradingBot.Common;
using Xunit;

namespace BridaVio.Tests.Licence
{
    // The licence path of both programs.
    public class LicenceTests
    {
        [Fact]
        public void InstallerConfigBindsTheInstallationAndLoadsWithoutKeys()
        {
            var dir = LicenceTestSetup.NewFolder();
            var vault = Path.Combine(dir, "configClient.dat");
            // Before the installer runs, the vault file is absent and the installation counts as
            // unbound.
            Assert.False(TFirstRunBootstrap.mCheckIfBounded(vault));

            LicenceTestSetup.InstallClientConfig(dir);

            Assert.True(TFirstRunBootstrap.mCheckIfBounded(vault));
            var config = TLicenseConfig.mLoadEncryptedConfig(vault);
            // The installed config points SMTP at localhost.
            Assert.Equal("localhost", config.SmtpHost);
            Assert.Equal("", config.RsaPublicKeyXml);
            Assert.Equal("", config.MasterKey);
        }

        [Fact]
        public void UserVaultRoundTripsAndOnlyItsPasswordUpdatesTheLicence()
        {
            var path = Path.Combine(LicenceTestSetup.NewFolder(), "my_user_vault.dat");
            TBridaVioUser.mSaveEncryptedVault(LicenceTestSetup.NewUser("s3cret"), path);

            // Reloaded from disk, so the asserts check what was written rather than the object
            // that was saved.
            var user = TBridaVioUser.mLoadEncryptedVault(path);
            Assert.Equal("trader@localhost", user.UserEmail);
            Assert.Equal("Trial", user.LicenseInfo.Subscription);

            var revoked = TBridaVioLicenseManager.mRevokeLicense(user);
            // A wrong password makes mUpdateLicense return false; only the stored password lets
            // the revoked licence replace the current one, as the very same instance.
            Assert.False(user.mUpdateLicense("wrong", revoked));
            Assert.True(user.mUpdateLicense("s3cret", revoked));
            Assert.Same(revoked, user.LicenseInfo);
        }

        [Fact]
        public async Task LocalLicenceFilesThatAreUnsignedOrForeignAreRefused()
        {
            var user = LicenceTestSetup.NewUser("pw");
            var manager = LicenceTestSetup.NewManager(user);
            var folder = LicenceTestSetup.NewFolder();
            // The same licence body is written twice, once with a SIGNATURE line and once without,
            // both for this user's machine id.
            var body = "VERSION=1.0\nMACHINE_ID=" + user.LicenseInfo.MachineId + ";REQUEST_DATE=2026-01-01;USER_EMAIL=" + user.UserEmail +
                       ";Subscription=12Month;LicenseKey=k\nEXPIRY=2099-01-01\nValid_License=True\nPerformanceFee=0\nMessageChannel=";
            File.WriteAllText(Path.Combine(folder, "foreign.kpvlic"), body + "\nSIGNATURE=" + Convert.ToBase64String(new byte[256]));
            File.WriteAllText(Path.Combine(folder, "unsigned.kpvlic"), body);

            var result = await manager.mCheckLocalLicense("pw", folder, CancellationToken.None, false);

            // Expected result when every file in the folder fails validation; the user's licence
            // must also stay invalid.
            Assert.Equal((true, false, false), result);
            Assert.False(user.LicenseInfo.ValidLicense);
        }

        [Fact]
        public void EmailAlertReachesTheLocalSmtpServer()
        {
            var manager = LicenceTestSetup.NewManager(LicenceTestSetup.NewUser("pw"));
            // The Guid in the subject singles out this run's mail among older .eml files in the
            // shared sink.
            var subject = "Alert " + Guid.NewGuid();

            manager.mSendEmailAlert(subject, "Stop-loss hit", "trader@localhost");

            Assert.Contains(Directory.GetFiles(LicenceTestSetup.MailSinkFolder(), "*.eml"),
                f => File.ReadAllText(f).Contains(subject));
        }

        [Fact]
        public async Task LicenceMonitoringWithAnEmptyMailboxLeavesTheLicenceInvalid()
        {
            var user = LicenceTestSetup.NewUser("pw");
            var manager = LicenceTestSetup.NewManager(user);
            var folder = LicenceTestSetup.NewFolder();
            using var cts = new CancellationTokenSource();

            // The steps of the runtime's ActivateLicenseMonitoringAsync for a user with no valid licence.
            var local = await manager.mCheckLocalLicense("pw", folder, cts.Token, false);
            var mail = await manager.mCheckLicenseEmailAndValidate("pw", folder, user.LicenseInfo.MachineId, user.LicenseInfo.UserEmail, cts.Token, false);
            // Monitoring is started and stopped at once; only the outcome of the two checks before
            // it is asserted.
            manager.mStartMonitoringLicense(14, 24, cts.Token);
            manager.StopMonitoring();

            Assert.False(local.Item2);
            Assert.Equal((false, false, false), mail);
            Assert.False(user.LicenseInfo.ValidLicense);
        }
    }
}
