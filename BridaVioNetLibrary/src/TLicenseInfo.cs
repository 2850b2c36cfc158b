using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;


/// <summary>
/// License record with a semicolon-separated KEY=value text form; setters are private, so changes
/// go through the constructor or NewInstance.
/// </summary>
public class TLicenseInfo
{
    public string Version { get; private set; }
    public string MachineId { get; private set; }
    public DateTime RequestDate { get; private set; }
    public string UserEmail { get; private set; }
    public DateTime Expiry { get; private set; }
    public bool ValidLicense { get; private set; }
    public string LicenseKey { get; private set; }
    public string Subscription { get; private set; }
    public int PerformanceFee { get; private set; }    
    public string MessageChannel { get; private set; }
    [JsonIgnore]
    public string InvoiceId { get; set; }

    /// <summary>
    /// Copies every field from the given license except Subscription, which is replaced; InvoiceId
    /// is not copied and stays null.
    /// </summary>
    public static TLicenseInfo NewInstance(TLicenseInfo selflic, string subscription)
    {
       return (new TLicenseInfo(selflic.Version,
                                selflic.MachineId,
                                selflic.RequestDate,
                                selflic.UserEmail,
                                selflic.Expiry,
                                selflic.ValidLicense,
                                selflic.LicenseKey,
                                subscription,
                                selflic.PerformanceFee,
                                selflic.MessageChannel));
    }

    public TLicenseInfo(string version, string machineId, DateTime requestDate, string userEmail, DateTime expiry, bool validLicense, string licenseKey, string subscription, int performancefee, string messagechannel = "")
    {
        Version = version;
        MachineId = machineId;
        RequestDate = requestDate;
        UserEmail = userEmail;
        Expiry = expiry;
        ValidLicense = validLicense;
        LicenseKey = licenseKey;
        Subscription = subscription;
        PerformanceFee = performancefee;
        MessageChannel = messagechannel;
    }

    /// <summary>
    /// Whole days only, truncated toward zero: 1 day 23 hours left gives 1, and a past expiry gives
    /// zero or a negative count.
    /// </summary>
    public int mGetDaysLeft()
    {
        return (Expiry - DateTime.UtcNow).Days;
    }

    /// <summary>
    /// Dates use the current culture's default format, and values are not escaped, so a ';' or
    /// newline in any value breaks the read-back. Keys are case-sensitive and mixed in style; the
    /// parser must use the same spellings.
    /// </summary>
    public static string mSerialized(TLicenseInfo obj)
    {
        return $"VERSION={obj.Version};" +    
                $"MACHINE_ID={obj.MachineId};" +
                $"REQUEST_DATE={obj.RequestDate};" +
                $"USER_EMAIL={obj.UserEmail};" +                                
                $"EXPIRY={obj.Expiry};" +
                $"Valid_License={obj.ValidLicense};" +
                $"LicenseKey={obj.LicenseKey};" +
                $"Subscription={obj.Subscription};"+
                $"PerformanceFee={obj.PerformanceFee};" +
                $"MessageChannel={obj.MessageChannel}";
    }

    public string mSerialized()
    {       
        return mSerialized(this);
    }

    public static TLicenseInfo mUnSerialized(string vData)
    {

       // Newlines count as separators too, so one field per line also parses.
       string lStrLicenseInfo = vData.Replace('\n', ';');
       var parts = lStrLicenseInfo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

       var dict = new Dictionary<string, string>();

       foreach (var part in parts)
       {
           // Split on the first '=' only, so values may themselves contain '='. Parts without '='
           // are dropped and a repeated key keeps its last value.
           var kv = part.Split(new[] { '=' }, 2);
           if (kv.Length == 2)
           {
              dict[kv[0]] = kv[1];
           }
       }

       TLicenseInfo parsed = null;
       try
       {
           // First attempt looks up an upper-case "SUBSCRIPTION" key, which the serializer never
           // writes, so text from mSerialized always lands in the catch block.
           parsed = new TLicenseInfo 
        (
               dict["VERSION"],         
               dict["MACHINE_ID"],
               DateTime.Parse(dict["REQUEST_DATE"]),
               dict["USER_EMAIL"],           
               DateTime.Parse(dict["EXPIRY"]),
               bool.Parse(dict["Valid_License"]),
               dict["LicenseKey"],
               dict["SUBSCRIPTION"],
               int.Parse(dict["PerformanceFee"]),
               dict["MessageChannel"]
            );
       }
       catch
       {
           // Retry with the "Subscription" spelling the serializer does write; any other missing
           // key or bad value throws from here to the caller.
           parsed = new TLicenseInfo 
        (
               dict["VERSION"],         
               dict["MACHINE_ID"],
               DateTime.Parse(dict["REQUEST_DATE"]),
               dict["USER_EMAIL"],           
               DateTime.Parse(dict["EXPIRY"]),
               bool.Parse(dict["Valid_License"]),
               dict["LicenseKey"],
               dict["Subscription"],
               int.Parse(dict["PerformanceFee"]),
               dict["MessageChannel"]
            );
       }

        return parsed;
    }

}
