using System.Security.Cryptography;
using System;
using System.Runtime.Versioning;

/// <summary>
/// Wraps DPAPI with CurrentUser scope and no extra entropy, so data protected here can only be
/// unprotected under the same Windows user account.
/// </summary>
public static class TDpapiHelper
{
    public static byte[] mProtect(string plainText)
    {

        // Empty text maps to an empty array, which the unprotect overloads turn back into an empty
        // string.
        if (plainText.Length == 0) return new byte[0];
        return ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser);
    }

    public static string mUnprotect(byte[] encryptedData)
    {
        if (encryptedData.Length == 0) return "";
        byte[] decryptedData_;
        // The installer (008 PostInstall) protects configClient.dat with LocalMachine scope; Windows
        // unprotects either scope here, Mono only the scope it is asked for.
        try { decryptedData_ = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { decryptedData_ = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine); }
        return System.Text.Encoding.UTF8.GetString(decryptedData_);
    }

    //this version uses Base64-format 
    public static string mUnprotect(string encryptedData)
    {
        if (encryptedData.Length == 0) return "";
        // Expects the Base64 form of bytes from mProtect.
        byte[] decryptedData_ = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), null, DataProtectionScope.CurrentUser);
        return System.Text.Encoding.UTF8.GetString(decryptedData_);
    }

}
