using System.IO;
using System.Text.Json;

/// <summary>
/// Settings bag persisted as JSON; every property, including keys and passwords, is written in full
/// by the save method below.
/// </summary>
public class TLicenseConfig
{
    public string RsaPublicKeyXml { get; set; }
    public string RsaPrivateKeyXml { get; set; }
    public string MasterKey { get; set; }

    public string SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public string SmtpUser { get; set; }
    public string SmtpPass { get; set; }
    public string FromEmail { get; set; }

    public string LicenseEmailTo { get; set; }
    public string ImapHost { get; set; }
    public int ImapPort { get; set; }
    public bool ImapUseSsl { get; set; }
    public string ImapUser { get; set; }
    public string ImapPass { get; set; } 

    public string ZeptoHost{ get; set; }
    public string ZeptoUriEmail { get; set; }
    public string ZeptoPass { get; set; }

    public string NowPaymentsHost{ get; set; }
    public string NowPaymentsKey1 { get; set; }
    public string NowPayEmail { get; set; }
    public string NowPayPass { get; set; }   
    
    public decimal TrialPrice { get; set; }
    public decimal BasePrice { get; set; }  
    public decimal ThreeMonthPrice { get; set; }
    public decimal TwelveMonthPrice { get; set; }    
    public int RenewalWarningDays { get; set; }
    public int PerformanceFeePercent { get; set; }

    /// <summary>
    /// Serializes the whole config to JSON, then hands the text to the DPAPI helper; the file holds
    /// only the protected bytes, so it can be read back only where that helper can unprotect them.
    /// </summary>
    public static void mSaveEncryptedConfig(TLicenseConfig vconfig, string vfilePath)
    {
        byte[] lbuffer = TDpapiHelper.mProtect(JsonSerializer.Serialize(vconfig));
        File.WriteAllBytes(vfilePath, lbuffer);
    }

    /// <summary>
    /// Reverse of the save: unprotect, then deserialize. Fails if the file was written by the
    /// unencrypted path.
    /// </summary>
    public static TLicenseConfig mLoadEncryptedConfig(string vfilePath)
    {
        byte[] lbuffer = File.ReadAllBytes(vfilePath);
        string lconfig = TDpapiHelper.mUnprotect(lbuffer);
        return JsonSerializer.Deserialize<TLicenseConfig>(lconfig);
    }

    /// <summary>
    /// Reads plain UTF-8 JSON with no unprotect step, for files not written by the encrypted save.
    /// </summary>
    public static TLicenseConfig mLoadUnEncryptedConfig(string vfilePath)
    {
        byte[] lbuffer = File.ReadAllBytes(vfilePath);
        string lconfig = System.Text.Encoding.UTF8.GetString(lbuffer);
        return JsonSerializer.Deserialize<TLicenseConfig>(lconfig);
    }

}
