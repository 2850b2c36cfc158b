/*
 * Builds the licence manager. It ensures the app folders exist, tries to load the encrypted client
 * config and user vault, and then branches on TFirstRunBootstrap.Bounded. When bound, a config
 * failure propagates, and the manager receives every config value plus the loaded user. When not
 * bound, it gets empty strings, zero numbers and a null user.
 */
using BridaVioNetLibrary;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Encapsulates the legacy global-service access used to build the licence manager.
    /// </summary>
    public static class RenlevexLegacyLicenseFactory
    {
        public static TBridaVioLicenseManager Create()
        {
            BridaVioNetLibrary.TAppInitializer.EnsureAppFolders();

            var clientVault = TBridaVioLicenseManager.mGetClientConfigVault();
            var userVault = BridaVioNetLibrary.TBridaVioUser.mGetUserVault();

            TLicenseConfig config = null;
            BridaVioNetLibrary.TBridaVioUser user = null;

            try
            {
                config = TLicenseConfig.mLoadEncryptedConfig(clientVault);
            }
            catch
            {
                // Config errors are rethrown only when bound. Otherwise they are ignored, because
                // that branch never reads the config.
                if (TFirstRunBootstrap.Bounded)
                    throw;
            }

            try
            {
                // A failed user load is silent, and user stays null and is passed on as null.
                user = BridaVioNetLibrary.TBridaVioUser.mLoadEncryptedVault(userVault);
            }
            catch
            {
            }

            // Even a successfully loaded user is dropped when not bound.
            if (!TFirstRunBootstrap.Bounded)
                return new TBridaVioLicenseManager(
                    "", "", "", "", 0, "", "", "", "", "", 0, false,
                    "", "", "", "", "", "", "", "", "",
                    0m, 0m, 0m, 0m, 0, 0,
                    null);

            // Reached when bound and the load returned null without throwing. The message names
            // the vault path.
            if (config == null)
                throw new System.InvalidOperationException(
                    "RENLEVEX client configuration could not be loaded from " + clientVault);

            return new TBridaVioLicenseManager(
                config.RsaPublicKeyXml,
                config.RsaPrivateKeyXml,
                config.MasterKey,
                config.SmtpHost,
                config.SmtpPort,
                config.SmtpUser,
                config.SmtpPass,
                config.FromEmail,
                config.LicenseEmailTo,
                config.ImapHost,
                config.ImapPort,
                config.ImapUseSsl,
                config.ImapUser,
                config.ImapPass,
                config.ZeptoHost,
                config.ZeptoPass,
                config.ZeptoUriEmail,
                config.NowPaymentsHost,
                config.NowPaymentsKey1,
                config.NowPayEmail,
                config.NowPayPass,
                config.TrialPrice,
                config.BasePrice,
                config.ThreeMonthPrice,
                config.TwelveMonthPrice,
                config.RenewalWarningDays,
                config.PerformanceFeePercent,
                user);
        }
    }
}
