/*
 * Helpers shared by the licence and runtime tests: unique scratch folders, an installer-produced
 * client config, a trial user and a licence manager built from that config. InstallClientConfig
 * drives the PostInstall setup action in-process, and NewManager loads its output with
 * TLicenseConfig, so each manager gets a freshly written config.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using BridaVio.SetupActions;
using BridaVioNetLibrary;

namespace BridaVio.Tests.Licence
{
    // What the programs do before their licence checks: the installer writes configClient.dat
    // (008 PostInstall), the program loads it as TLicenseConfig and builds the licence manager from
    // it with the user (as 002 RenlevexLegacyLicenseFactory does). The mail hosts of the shipped
    // config are the local stand-ins that stubs/MailServer/start.sh starts (.ci/run starts them).
    internal static class LicenceTestSetup
    {
        public static string NewFolder()
        {
            // The Guid in "N" format gives 32 hex digits without dashes, so each call gets its own
            // folder under a common temp root.
            var dir = Path.Combine(Path.GetTempPath(), "bridavio-licence-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string InstallClientConfig(string targetDir)
        {
            // The install context gets only a targetdir parameter and no log file.
            var installer = new PostInstall { Context = new InstallContext(null, new[] { "targetdir=" + targetDir }) };
            var state = new Hashtable();
            // Install and Commit share one saved-state table and run in that order.
            installer.Install(state);
            installer.Commit(state);
            // Returns where the installer is expected to have written the config; the file's
            // presence is not checked here.
            return Path.Combine(targetDir, "configClient.dat");
        }

        public static TBridaVioUser NewUser(string password)
        {
            var email = "trader@localhost";
            // A fresh machine id per user; both licence key fields stay empty and only the
            // password is stored, DPAPI-protected and in base64.
            var licence = new TLicenseInfo("1.0", Environment.MachineName + "_" + Guid.NewGuid(), DateTime.UtcNow, email, DateTime.UtcNow, false, "", "Trial", 0);
            return new TBridaVioUser(email, licence, "", "", Convert.ToBase64String(TDpapiHelper.mProtect(password)));
        }

        public static TBridaVioLicenseManager NewManager(TBridaVioUser user)
        {
            // Each call installs a new config into a new folder before loading it.
            var config = TLicenseConfig.mLoadEncryptedConfig(InstallClientConfig(NewFolder()));
            return new TBridaVioLicenseManager(
                config.RsaPublicKeyXml, config.RsaPrivateKeyXml, config.MasterKey,
                config.SmtpHost, config.SmtpPort, config.SmtpUser, config.SmtpPass, config.FromEmail, config.LicenseEmailTo,
                config.ImapHost, config.ImapPort, config.ImapUseSsl, config.ImapUser, config.ImapPass,
                config.ZeptoHost, config.ZeptoPass, config.ZeptoUriEmail,
                config.NowPaymentsHost, config.NowPaymentsKey1, config.NowPayEmail, config.NowPayPass,
                config.TrialPrice, config.BasePrice, config.ThreeMonthPrice, config.TwelveMonthPrice,
                config.RenewalWarningDays, config.PerformanceFeePercent,
                user);
        }

        public static string MailSinkFolder()
        {
            // Falls back to a fixed temp folder when BRIDAVIO_MAIL_DIR is unset; sent mail is
            // looked for in its "sent" subfolder.
            return Path.Combine(Environment.GetEnvironmentVariable("BRIDAVIO_MAIL_DIR") ?? "/tmp/bridavio-mail", "sent");
        }
    }
}
