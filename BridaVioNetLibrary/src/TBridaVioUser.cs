using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVioNetLibrary
{
    /// <summary>
    /// The BridaVio user: e-mail, licence, Binance keys and vault password. Keys and password are held
    /// as base64(DPAPI(value)); the whole user is kept in the user vault as DPAPI-protected JSON.
    /// </summary>
    public class TBridaVioUser
    {
        public string UserEmail { get; private set; }
        public TLicenseInfo LicenseInfo { get; private set; }
        public string BAKey { get; private set; }
        public string BSKey { get; private set; }
        public string Password { get; private set; }

        // Set when a newer copy of this user was written to the vault.
        [JsonIgnore]
        public bool RequireReload { get; set; }

        public TBridaVioUser(string userEmail, TLicenseInfo licenseInfo, string bAKey, string bSKey, string password)
        {
            UserEmail = userEmail;
            LicenseInfo = licenseInfo;
            BAKey = bAKey;
            BSKey = bSKey;
            Password = password;
        }

        public static string mGetUserVault()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "my_user_vault.dat");
        }

        public static TBridaVioUser mLoadEncryptedVault(string vfilePath)
        {
            byte[] lbuffer = File.ReadAllBytes(vfilePath);
            return JsonSerializer.Deserialize<TBridaVioUser>(TDpapiHelper.mUnprotect(lbuffer));
        }

        public static void mSaveEncryptedVault(TBridaVioUser vuser, string vfilePath)
        {
            File.WriteAllBytes(vfilePath, TDpapiHelper.mProtect(JsonSerializer.Serialize(vuser)));
        }

        /// <summary>
        /// Puts the licence on this user when the vault password matches; the vault file is not written.
        /// </summary>
        public bool mUpdateLicense(string vpassword, TLicenseInfo vlicense)
        {
            if (vlicense == null || string.IsNullOrEmpty(vpassword)) return false;
            try
            {
                if (!string.Equals(vpassword, TDpapiHelper.mUnprotect(Password), StringComparison.Ordinal)) return false;
            }
            catch
            {
                return false;
            }
            LicenseInfo = vlicense;
            return true;
        }
    }

    public static class TAppInitializer
    {
        /// <summary>
        /// Creates the folder that received licence files are read from.
        /// </summary>
        public static void EnsureAppFolders()
        {
            Directory.CreateDirectory(TBridaVioLicenseManager.mGetCryptoLicenseVault());
        }
    }
}

namespace TradingBot.Common
{
    /// <summary>
    /// Binding of this installation: it is bound once the installer has written the client config
    /// vault (configClient.dat) into the application folder.
    /// </summary>
    public static class TFirstRunBootstrap
    {
        public static bool Bounded { get; set; }

        public static bool mCheckIfBounded(string vconfigVault)
        {
            return File.Exists(vconfigVault);
        }
    }
}
