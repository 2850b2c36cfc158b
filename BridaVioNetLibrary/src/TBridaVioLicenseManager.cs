/*
 * Runs both sides of a signed-license workflow. A client builds an RSA-encrypted request holding
 * its machine ID, email, subscription and fee, mails it as a .kpvreq attachment, and later polls
 * its IMAP inbox and a local folder for a signed .kpvlic reply, which it verifies with the public
 * key. The service reads request mails over IMAP, decrypts them with the private key and asks the
 * host through OnAuthorizedLicenseRequest whether to grant. It then checks or creates a
 * NOWPayments invoice and, once paid, signs a license and mails it back. Request files move
 * through .kpvreq, .pending, .completed and .fail names between polling passes. Timers drive each
 * poll, and one SemaphoreSlim per poll kind makes an overlapping tick return at once instead of
 * running twice.
 */
using TorreRa;
using BridaVioNetLibrary;
using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Net.Imap;
using MailKit.Search;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static TorreRa.TInvoiceHelper;

/// <summary>
/// Holds the key material, mail settings and payment settings given to the constructor, plus the
/// current user, the timers and the gates. The client role uses the public key, and the service
/// role also needs the private key; which methods get called decides the role.
/// </summary>
public class TBridaVioLicenseManager
{
    /// <summary>
    /// Static, so the five-hour renewal-mail throttle in mCheckExpiryDate is shared by every
    /// instance in the process. MinValue lets the first warning send mail at once.
    /// </summary>
    static DateTime _lastRenewalEmailSent = DateTime.MinValue;

    /// <summary>
    /// Carries one decrypted request to OnAuthorizedLicenseRequest handlers. The constructor fills
    /// the identity fields, and handlers answer by setting Granted, Delivered, Assigned,
    /// ValidLicense and Expiry, which mProcessLicenseFileAsync reads back after the invoke returns.
    /// </summary>
    public class LicenseRequestEventArgs : EventArgs
    {
        public string UserId { get; } // e.g., user's email or identifier
        public string MachineId { get; } // e.g., machine's unique ID
        /// <summary>
        /// Set from the constructor's fromEmail argument.
        /// </summary>
        public bool Loaded { get; set; }
        /// <summary>
        /// A handler decision. Granted with Delivered still false opens the fast path, which issues
        /// a license as soon as the machine's invoice is paid.
        /// </summary>
        public bool Granted { get; set; }
        /// <summary>
        /// When a handler sets this, the "final stage" acknowledgment mail is skipped even if vAck
        /// is true.
        /// </summary>
        public bool Assigned { get; set; }
        public bool Delivered { get; set; }
        public bool ValidLicense { get; set; }
        public string LicenseKey { get; set; }
        public string Subscription { get; set; }
        public int PerformanceFee { get; set; }

        public string MessageChannel { get; set; }

        /// <summary>
        /// mProcessLicenseFileAsync sets this whenever its vFromEmail argument is true.
        /// </summary>
        public bool NewRequest { get; set; } = false;
        /// <summary>
        /// Null means the handler chose no date; the fast path then falls back to twelve months
        /// from now.
        /// </summary>
        public DateTime? Expiry { get; set; }
        public LicenseRequestEventArgs(string userId, string machineId, bool fromEmail, string licenseKey)
        {
            UserId = userId;
            MachineId = machineId;
            Loaded = fromEmail;
            LicenseKey = licenseKey;

        }
    }

    /// <summary>
    /// Reports the outcome of a request to OnDeliveryLicenseRequest. Delivered and Paid are both
    /// true after a license was issued, and both false while the request is waiting on an invoice.
    /// </summary>
    public class LicenseResponseEventArgs : EventArgs
    {
        public string UserId { get; } // e.g., user's email or identifier
        public string MachineId { get; } // e.g., machine's unique ID
        public bool Delivered { get; }
        public bool Paid { get; }
        public string InvoiceId { get; set; }
        public string Subscription { get; set; }
        public DateTime Expiry { get; set; }
        public int PerformanceFee { get; set; }
        public string MessageChannel { get; set; }

        /// <summary>
        /// Optional arguments let the waiting path pass only the invoice ID; Subscription then
        /// reads "None" and PerformanceFee 0.
        /// </summary>
        public LicenseResponseEventArgs(string userId, string machineId, bool delivered, bool paid, string invoiceid = "", string subscription = "None", int performancefee = 0, string messagechanel = "", DateTime? expiry = null)
        {
            UserId = userId;
            MachineId = machineId;
            Delivered = delivered;
            Paid = paid;
            Subscription = subscription;
            PerformanceFee = performancefee;
            MessageChannel = messagechanel;
            InvoiceId = invoiceid;
            // A null expiry leaves Expiry at default(DateTime), which is DateTime.MinValue, so
            // handlers must read that value as "no date".
            if (expiry != null)
            {
                Expiry = (DateTime)expiry;
            }
        }
    }

    /// <summary>
    /// Static helpers that create a key pair and the config files derived from config.json. Each
    /// method opens config.json by a relative path, so it resolves against the process's current
    /// directory, not the AppDomain base directory that mGetConfigVault uses.
    /// </summary>
    public static class TRsaKeyGenerator
    {
        /// <summary>
        /// Creates a fresh 2048-bit key pair on each call. The public XML holds only the modulus
        /// and exponent, while the private XML adds the private parameters, so only the public
        /// string belongs on clients.
        /// </summary>
        public static void mGenerateKeys(out string vpublicKeyXml, out string vprivateKeyXml)
        {
            using (RSACryptoServiceProvider _rsa = new RSACryptoServiceProvider(2048))
            {
                vpublicKeyXml = _rsa.ToXmlString(false);  // Public key
                vprivateKeyXml = _rsa.ToXmlString(true);  // Private key
            }
        }

        /// <summary>
        /// Writes the supplied keys and master key into a deserialized copy of config.json. It
        /// passes the indented JSON through TDpapiHelper.mProtect and writes the bytes to
        /// configManual.dat, leaving config.json itself untouched. A missing config.json throws
        /// before any file is written.
        /// </summary>
        public static bool mGenerateManualConfigFile(string vPublicKey, string vPrivateKey, string vMasterKey)
        {
            string _jsonPath = "config.json";
            string _encryptedPath = "configManual.dat";

            if (!File.Exists(_jsonPath))
                throw new Exception($"Config file '{_jsonPath}' not found.");

            // Read and deserialize the original config
            string jsonText = File.ReadAllText(_jsonPath);
            // Malformed JSON throws JsonException here; the JSON literal null deserializes to
            // null, and the assignments below then throw NullReferenceException.
            var config = JsonSerializer.Deserialize<TLicenseConfig>(jsonText);

            // Assign new keys
            config.RsaPublicKeyXml = vPublicKey;
            config.RsaPrivateKeyXml = vPrivateKey;
            config.MasterKey = vMasterKey;

            // Serialize back to JSON (pretty format)
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(config, options);

            // Protect it
            byte[] encryptedBytes = TDpapiHelper.mProtect(json);

            // Save to file
            File.WriteAllBytes(_encryptedPath, encryptedBytes);

            Console.WriteLine($"RSA keys generated and encrypted config saved to '{_encryptedPath}'.");
            return true;
        }

        /// <summary>
        /// Works like mGenerateManualConfigFile but generates the key pair itself. It returns the
        /// public XML through vPublicKey and writes config.dat holding the JSON as UTF-8 bytes,
        /// without the mProtect step.
        /// </summary>
        public static bool mGenerateConfigFile(out string vPublicKey, string vMasterKey)
        {
            string jsonPath = "config.json";
            string encryptedPath = "config.dat";

            if (!File.Exists(jsonPath))
                throw new Exception($"Config file '{jsonPath}' not found.");

            // Load and deserialize original config
            string json = File.ReadAllText(jsonPath);
            var config = JsonSerializer.Deserialize<TLicenseConfig>(json);

            // Generate new keys
            mGenerateKeys(out string publicKey, out string privateKey);

            // Update config
            config.RsaPublicKeyXml = publicKey;
            config.RsaPrivateKeyXml = privateKey;
            config.MasterKey = vMasterKey;

            // Handed back so the caller can pass the matching public key to
            // mGenerateClientConfigFile.
            vPublicKey = publicKey;
            // Serialize the updated config
            var optionsPlain = new JsonSerializerOptions { WriteIndented = true };
            string updatedJson = JsonSerializer.Serialize(config, optionsPlain);

            // Plain UTF-8 bytes of the updated config
            byte[] encryptedBytes = System.Text.Encoding.UTF8.GetBytes(updatedJson);

            // Overwrite config.dat
            File.WriteAllBytes(encryptedPath, encryptedBytes);

            Console.WriteLine($"RSA keys generated and encrypted config saved to '{encryptedPath}'.");
            return true;
        }

        /// <summary>
        /// Produces the client-side config. The public key stays, while the prices, the private
        /// key, the payment-service credentials and the master key are blanked. A client built from
        /// it can encrypt requests and verify signatures, but it has no private key to decrypt or
        /// sign with.
        /// </summary>
        public static bool mGenerateClientConfigFile(string publicKey)
        {
            string jsonPath = "config.json";
            string encryptedPath = "configClient.dat";
            string plainPath = "ConfigClient.Plain.dat";

            if (!File.Exists(jsonPath))
                throw new Exception($"Config file '{jsonPath}' not found.");

            // Load and deserialize original config
            string json = File.ReadAllText(jsonPath);
            var config = JsonSerializer.Deserialize<TLicenseConfig>(json);

            config.RsaPublicKeyXml = publicKey;
            config.TrialPrice = 0;
            config.BasePrice = 0;
            config.ThreeMonthPrice = 0;
            config.TwelveMonthPrice = 0;
            config.RsaPrivateKeyXml = "";
            config.NowPayEmail = "";
            config.NowPaymentsHost = "";
            config.NowPayPass = "";
            config.NowPaymentsKey1 = "";
            config.MasterKey = "";

            // Save a protected copy and a plain JSON copy
            var optionsForPlain = new JsonSerializerOptions { WriteIndented = true };
            string jsonToPlain = JsonSerializer.Serialize(config, optionsForPlain);
            // The same JSON goes to two files: a protected copy in configClient.dat, the name
            // mGetClientConfigVault resolves, and a readable UTF-8 copy in ConfigClient.Plain.dat.
            byte[] plainBytes = TDpapiHelper.mProtect(jsonToPlain);
            byte[] jsonToPlainbytes = System.Text.Encoding.UTF8.GetBytes(jsonToPlain);

            File.WriteAllBytes(encryptedPath, plainBytes);
            File.WriteAllBytes(plainPath, jsonToPlainbytes);

            Console.WriteLine($"RSA keys generated and encrypted config saved to '{encryptedPath}'.");
            return true;
        }
    }

    /// <summary>
    /// The public key XML encrypts outgoing requests and verifies license signatures in
    /// mValidateLicense.
    /// </summary>
    private readonly string rsaPublicKeyXml;
    /// <summary>
    /// The private key XML decrypts requests and signs licenses; only the service side needs a real
    /// value here.
    /// </summary>
    private readonly string rsaPrivateKeyXml;
    private readonly string masterKey;
    private readonly string smtpHost;
    private readonly int smtpPort;
    private readonly string smtpUser;
    private readonly string smtpPass;
    private readonly string imapHost;
    private readonly int imapPort;
    private readonly bool imapUseSsl;
    private readonly string imapUser;
    private readonly string imapPass;
    private readonly string zeptoHost;
    private readonly string zeptoPass;
    private readonly string zeptoUriEmail;
    private readonly string fromEmail;
    private readonly string licenseEmailTo;
    /// <summary>
    /// Default warning window in days for mCheckExpiryDate. A positive argument that differs from
    /// it takes precedence for that call.
    /// </summary>
    private readonly int renewalWarningDays;
    private readonly string nowPaymentsHost;
    private readonly string nowPaymentsKey1;
    private readonly string nowPayEmail;
    private readonly string nowPayPass;

    private readonly decimal trialPrice;
    private readonly decimal basePrice;
    private readonly decimal threeMonthPrice;
    private readonly decimal twelveMonthPrice;
    /// <summary>
    /// Price for each subscription tag, filled in the constructor with the same four keys as
    /// subscription_price_tag.
    /// </summary>
    public readonly Dictionary<string, decimal> Subscriptions;
    public readonly int PerformanceFee;
    /// <summary>
    /// Holds only a file name, set through Path.GetFileName; mProcessLocalLicense matches it as a
    /// substring of each full path it scans.
    /// </summary>
    private string currentLicenseFile;
    /// <summary>
    /// A bearer token reused across mGetLatestPaymentStatus calls. A new one is fetched when
    /// IsValid with a 30-second margin reports false.
    /// </summary>
    private TBearerToken _cacheToken;
    private System.Threading.Timer periodicTimerExpiration;
    private System.Threading.Timer periodicTimerLicense;
    private System.Threading.Timer periodicTimerPending;
    private System.Threading.Timer periodicTimerLocalLicense;
    /// <summary>
    /// Guards OnNewLicense so it fires once until the flag is cleared.
    /// mCheckLicenseEmailAndValidate clears it before validating each mailed license.
    /// </summary>
    private bool _NewLicenseShown;

    /// <summary>
    /// Reads through this property pick up a reloaded vault. Code that reads the bridaviouser field
    /// directly sees the object as it was before any reload.
    /// </summary>
    public TBridaVioUser BridaVioUser
    {
        get
        {
            // A user marked RequireReload was written anew to the user vault: the saved copy becomes the current user.
            if (bridaviouser != null && bridaviouser.RequireReload)
                bridaviouser = TBridaVioUser.mLoadEncryptedVault(TBridaVioUser.mGetUserVault());
            return bridaviouser;
        }
    }

    /// <summary>
    /// Order matters: mGetSubscription(int) maps 1 to Trial through 4 to 12Month.
    /// </summary>
    public readonly string[] subscription_price_tag = { "Trial", "Basic", "3Month", "12Month" };

    /// <summary>
    /// Each gate admits one run of its poll. The check methods take it with WaitAsync(0), so a
    /// timer tick that finds it taken returns at once instead of queueing behind the running pass.
    /// </summary>
    private readonly SemaphoreSlim _responseGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _pendingGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _locallicenseGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _emaillicenseGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _expirydateGate = new SemaphoreSlim(1, 1);
    private TBridaVioUser bridaviouser;

    /// <summary>
    /// Stores every setting as given, without validation; the only work done is building
    /// Subscriptions.
    /// </summary>
    public TBridaVioLicenseManager(
        string rsaPublicKeyXml,
        string rsaPrivateKeyXml,
        string masterKey,
        string smtpHost,
        int smtpPort,
        string smtpUser,
        string smtpPass,
        string fromEmail,
        string licenseEmailTo,
        string imapHost,
        int imapPort,
        bool imapUseSsl,
        string imapUser,
        string imapPass,
        string zeptoHost,
        string zeptoPass,
        string zeptoUriEmail,
        string nowPaymentsHost,
        string nowPaymentsKey1,
        string nowPayEmail,
        string nowPayPass,
        decimal trialPrice,
        decimal basePrice,
        decimal threeMonthPrice,
        decimal twelveMonthPrice,
        int renewalWarningDays,
        int performancefee,
        TBridaVioUser user
    )
    {
        this.rsaPublicKeyXml = rsaPublicKeyXml;
        this.rsaPrivateKeyXml = rsaPrivateKeyXml;
        this.masterKey = masterKey;
        this.smtpHost = smtpHost;
        this.smtpPort = smtpPort;
        this.smtpUser = smtpUser;
        this.smtpPass = smtpPass;
        this.fromEmail = fromEmail;
        this.licenseEmailTo = licenseEmailTo;

        // Imap
        this.imapHost = imapHost;
        this.imapPort = imapPort;
        this.imapUseSsl = imapUseSsl;
        this.imapUser = imapUser;
        this.imapPass = imapPass;

        //Zepto
        this.zeptoHost = zeptoHost;
        this.zeptoPass = zeptoPass;
        this.zeptoUriEmail = zeptoUriEmail;

        //nowpayments
        this.nowPaymentsHost = nowPaymentsHost;
        this.nowPaymentsKey1 = nowPaymentsKey1;
        this.nowPayEmail = nowPayEmail;
        this.nowPayPass = nowPayPass;


        this.renewalWarningDays = renewalWarningDays;
        this.trialPrice = trialPrice;
        this.basePrice = basePrice;
        this.threeMonthPrice = threeMonthPrice;
        this.twelveMonthPrice = twelveMonthPrice;
        this.bridaviouser = user;
        this.PerformanceFee = performancefee;

        // The keys must stay equal to subscription_price_tag and to the tags in
        // mGetSubscriptionExpiryDate, because lookups compare exact, case-sensitive strings.
        Subscriptions = new Dictionary<string, decimal>();

        Subscriptions.Add("Trial", trialPrice);
        Subscriptions.Add("Basic", basePrice);
        Subscriptions.Add("3Month", threeMonthPrice);
        Subscriptions.Add("12Month", twelveMonthPrice);

    }

    /// <summary>
    /// Switches the active user only when vPwdS equals the string TDpapiHelper.mUnprotect recovers
    /// from vPwdP. A null or empty vPwdS returns false without any comparison.
    /// </summary>
    public bool mChangeUser(TBridaVioUser user, string vPwdP, string vPwdS)
    {
        bool _result = false;
        string protectedPwd = string.Empty;
        // Runs before the try, so an exception from mUnprotect reaches the caller instead of
        // becoming a false result.
        protectedPwd = TDpapiHelper.mUnprotect(vPwdP);
        if ((vPwdS != null) && (vPwdS.Length > 0))
        {
            try
            {
                if (vPwdS.Equals(protectedPwd))
                {
                    bridaviouser = user;
                    _result = true;

                }

            }
            catch
            {

            }
        }

        return _result;
    }

    /// <summary>
    /// Unknown or null tags price at 0. A request without a SUBSCRIPTION field therefore leads to a
    /// zero-amount invoice in mProcessLicenseFileAsync.
    /// </summary>
    public decimal mGetSubscription(string subscriptionId)
    {
        if (subscriptionId == null)
            return 0M;

        if (Subscriptions.TryGetValue(subscriptionId, out var price))
            return price;

        return 0M;
    }

    /// <summary>
    /// Computes the end date from the current UTC time: Trial adds 7 days, Basic 1 month, 3Month 3
    /// months and 12Month 12 months. Any other non-null tag falls back to one month, and null gives
    /// DateTime.MinValue.
    /// </summary>
    public DateTime mGetSubscriptionExpiryDate(string subscriptionId)
    {
        if (subscriptionId == null)
            return DateTime.MinValue;

        int _expirymonths = 0;

        switch (subscriptionId)
        {
            case "Trial":
                return DateTime.UtcNow.AddDays(7);

            case "Basic":
                _expirymonths = 1;
                break;

            case "3Month":
                _expirymonths = 3;
                break;

            case "12Month":
                _expirymonths = 12;
                break;

            default:
                _expirymonths = 1;
                break;
        }

        // AddMonths keeps the day of the month when it exists and clamps it otherwise. For
        // example, one month after the 31st, when the next month has 30 days, lands on the 30th.
        return DateTime.UtcNow.AddMonths(_expirymonths);
    }

    /// <summary>
    /// Sends a one-off notice from a fixed sender address over STARTTLS. Unlike the three-argument
    /// request sender it always authenticates, so smtpUser must be set.
    /// </summary>
    public void mSendEmailAlert(string subject, string body, string to)
    {
        var subj = WebUtility.HtmlEncode(subject ?? "");
        // Encoding runs before the newline swap, so the inserted <br> tags stay markup while any
        // angle brackets in body show as text. CRLF is folded to LF first so that each line break
        // yields exactly one <br>.
        var text = WebUtility.HtmlEncode(body ?? "").Replace("\r\n", "\n").Replace("\n", "<br>");

        var html = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">{subj}</p>
          <div style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            {text}
          </div>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            Questions? Reply here or write <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">{subj}</div>
    </td></tr>
  </table>
</body></html>";

        // The plain part uses the raw subject and body, which is what clients that show text only
        // display.
        var plain =
            $"{subject}\r\n\r\n{body}\r\n\r\n" +
            "Questions? support@vendor.example";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse("performance@vendor.example"));
        message.To.Add(MailboxAddress.Parse(to));
        // A null subject gets a fallback here, while the HTML heading is left empty.
        message.Subject = subject ?? "Notification";

        // A failure while adding Reply-To is swallowed so it never blocks the send.
        try { message.ReplyTo.Add(MailboxAddress.Parse("support@vendor.example")); } catch { }

        var builder = new BodyBuilder { HtmlBody = html, TextBody = plain };
        message.Body = builder.ToMessageBody();

        using var smtp = new MailKit.Net.Smtp.SmtpClient();
        // The timeout is in milliseconds and applies to each SMTP operation.
        smtp.Timeout = 15000;
        smtp.Connect(smtpHost, smtpPort, SecureSocketOptions.StartTls);
        smtp.Authenticate(smtpUser, smtpPass);
        smtp.Send(message);
        smtp.Disconnect(true);
    }

    /// <summary>
    /// A 1-based index into subscription_price_tag: 2 gives Basic and its base price, while 0 or 5
    /// throws IndexOutOfRangeException.
    /// </summary>
    public decimal mGetSubscription(int subscriptionId)
    {
        var subscription = subscription_price_tag[subscriptionId - 1];
        return mGetSubscription(subscription);
    }

    /// <summary>
    /// Raised when license is expiring soon, before it expires.
    /// </summary>
    public event Action<DateTime, int> OnRenewalWarning;

    /// <summary>
    /// Raised when a new license is loaded or reloaded.
    /// </summary>
    public event Action<TLicenseInfo, bool> OnNewLicense;

    /// <summary>
    /// Progress text for logs and status screens, raised from the polling, processing and
    /// validation steps.
    /// </summary>
    public event Action<string> OnStatusMessage;

    public event Action<string> OnRequestLicense;
    public event Action<string, string> OnLicenseProcess;

    public string LicenseEmail => licenseEmailTo;

    /// <summary>
    /// Setting this changes which local license mProcessLocalLicense skips, so give a file name,
    /// not a path.
    /// </summary>
    public string CurrentLicFile { get => currentLicenseFile; set => currentLicenseFile = value; }

    /// <summary>
    /// Raised when a new authorized email request for a license is done
    /// </summary>
    public event EventHandler<LicenseRequestEventArgs> OnAuthorizedLicenseRequest;

    /// <summary>
    /// Raised with the delivery or payment state of a license request
    /// </summary>
    public event EventHandler<LicenseResponseEventArgs> OnDeliveryLicenseRequest;

    /// <summary>
    /// Revoke the license on the client
    /// </summary>
    public static TLicenseInfo mRevokeLicense(TBridaVioUser vUser)
    {
        try
        {
            // The replacement is exact and case-sensitive. A license already false, or serialized
            // with other casing, comes back unchanged, and the result carries no new signature.
            string revStrti = TLicenseInfo.mSerialized(vUser.LicenseInfo).Replace("Valid_License=True", "Valid_License=False");
            TLicenseInfo license = TLicenseInfo.mUnSerialized(revStrti);
            return license;
        }
        catch
        {
            return null;

        }
    }

    /// <summary>
    /// Resolves config.dat next to the executable, whereas the TRsaKeyGenerator writers use the
    /// current directory; the two match only when the process starts in its base directory.
    /// </summary>
    public static string mGetConfigVault()
    {
        return Path.Combine(
                 AppDomain.CurrentDomain.BaseDirectory,
                 "config.dat");
    }

    public static string mGetClientConfigVault()
    {
        return Path.Combine(
                 AppDomain.CurrentDomain.BaseDirectory,
                 "configClient.dat");
    }

    /// <summary>
    /// Creates a hosted invoice priced in USD, with orderId set to the machine ID. The returned
    /// object has PaymentStatus "error" whenever creation throws or times out, so callers test for
    /// "created" rather than for null.
    /// </summary>
    public async Task<TNowPaymentsInvoiceResponse> mCreateNowPaymentsInvoiceAsync(
    decimal priceUsd,
    string orderId,
    string payCurrency,
    string successUrl,
    string cancelUrl,
    CancellationToken ct = default)
    {
        // Both the HttpClient and the client wrapper are disposed when the method returns.
        using var _http = TNowPaymentsClient.CreateClient(nowPaymentsKey1, nowPaymentsHost);
        using var nowpayclient = new TNowPaymentsClient(_http);

        var req = new TNowPaymentsInvoiceRequest
        {
            PriceAmount = priceUsd,
            PriceCurrency = "usd",
            PayCurrency = TNowPaymentsClient.NormalizePayCurrency(payCurrency),
            OrderId = orderId,
            SuccessUrl = successUrl,
            CancelUrl = cancelUrl,
        };

        TNowPaymentsInvoiceResponse _response = new()
        {
            PaymentStatus = "error"
        };

        try
        {
            // 40s client-side timeout per attempt
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A linked source, so either the caller's token or the 40-second limit cancels the
            // call; both cases end in the catch below with the "error" response.
            cts.CancelAfter(TimeSpan.FromSeconds(40));

            _response = await nowpayclient.CreateInvoiceAsync(req, cts.Token);
        }
        catch (Exception)
        {
            return _response;
        }

        return _response;
    }


    /// <summary>
    /// Sends the user's encrypted license request with an attachment and an acknowledgment to the user
    /// </summary>
    /// <param name="vUser"></param>
    public void mSendLicenseRequest(TBridaVioUser vUser)
    {
        // Builds semicolon-separated KEY=VALUE pairs, the format mExtractValue parses on the
        // service. A semicolon inside any value would split it into a bogus pair, while an equals
        // sign inside a value survives because only the first one separates key from value. The
        // "o" format writes a round-trip ISO 8601 timestamp.
        string _data = $"MACHINE_ID={vUser.LicenseInfo.MachineId};REQUEST_DATE={vUser.LicenseInfo.RequestDate:o};USER_EMAIL={vUser.UserEmail};SUBSCRIPTION={vUser.LicenseInfo.Subscription};PerformanceFee={vUser.LicenseInfo.PerformanceFee}";
        // PKCS#1 v1.5 encryption with a 2048-bit key accepts at most 245 bytes of UTF-8. Long
        // emails or machine names make Encrypt throw CryptographicException before anything is
        // written or sent.
        string _encrypted = mEncryptWithRSA(_data, rsaPublicKeyXml);
        // Uses a fixed name in the temp folder, so each request overwrites the previous file, and
        // the file is left in place after sending.
        string _reqFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LicenseRequest.kpvreq");
        System.IO.File.WriteAllText(_reqFilePath, _encrypted);

        // --- Build HTML (plain-text fallback too) ---
        string safeMachine = WebUtility.HtmlEncode(vUser.LicenseInfo.MachineId);
        string safeUser = WebUtility.HtmlEncode(vUser.UserEmail);
        string safeSub = WebUtility.HtmlEncode(vUser.LicenseInfo.Subscription ?? "N/A");
        // RequestDate is formatted without conversion, so the "UTC" label is accurate only if
        // RequestDate already holds a UTC time.
        string safeTime = WebUtility.HtmlEncode(vUser.LicenseInfo.RequestDate.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture));

        string htmlBody = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">New license request received</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            The encrypted license request is attached. Details below:
          </p>
          <div style=""margin:10px 0 14px"">
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;margin-right:8px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              MACHINE_ID: {safeMachine}
            </span>
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              USER_EMAIL: {safeUser}
            </span>
          </div>
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"">
            <tr><td style=""font:400 13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
              <strong>Subscription:</strong> {safeSub}<br>
              <strong>Request date:</strong> {safeTime}
            </td></tr>
          </table>
          <p style=""margin:12px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            The client app will auto-load the license after issuance.
          </p>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            Internal: reply to this thread to contact the requester.
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">
        New RENLEVEX Crypto license request: {safeMachine} / {safeUser}
      </div>
    </td></tr>
  </table>
</body></html>";

        string plain = $"RENLEVEX Crypto — New license request\r\n\r\n" +
                       $"MACHINE_ID: {vUser.LicenseInfo.MachineId}\r\n" +
                       $"USER_EMAIL: {vUser.UserEmail}\r\n" +
                       $"Subscription: {vUser.LicenseInfo.Subscription}\r\n" +
                       $"Request date: {vUser.LicenseInfo.RequestDate:yyyy-MM-dd HH:mm} UTC\r\n\r\n" +
                       "Encrypted .kpvreq is attached.\r\n";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(licenseEmailTo));
        // The service polls for unread mail whose subject contains the request prefix. This
        // wording, including the MACHINE_ID= and USER_EMAIL= markers, must stay aligned with the
        // search in mProcessLicenseRequests.
        message.Subject = "RENLEVEX Crypto License Request - MACHINE_ID=" + vUser.LicenseInfo.MachineId + " - USER_EMAIL=" + vUser.UserEmail;

        // Reply goes to the requester
        try { message.ReplyTo.Add(MailboxAddress.Parse(vUser.UserEmail)); } catch { /* ignore */ }

        // The requester set as Reply-To above lets the license mailbox answer the user directly; a
        // malformed address there is ignored rather than aborting the send.
        var builder = new BodyBuilder { HtmlBody = htmlBody, TextBody = plain };
        // Attachments.Add loads the file from disk at this point, so the temp file must already
        // exist.
        builder.Attachments.Add(_reqFilePath);
        message.Body = builder.ToMessageBody();

        // An SMTP failure here throws out of the method, so the acknowledgment mail that follows
        // is sent only after the request went out.
        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }

        // Sends an acknowledgment email to the user
        mSendAcknowledgmentEmail(vUser.UserEmail, vUser.LicenseInfo.MachineId);
    }


    /// <summary>
    /// Confirms receipt to the user, with a fixed support Reply-To. The machine ID is HTML-encoded
    /// in the HTML part and left raw in the text part.
    /// </summary>
    public void mSendAcknowledgmentEmail(string vuserEmail, string vmachineId)
    {
        // --- Build HTML (with plain-text fallback) ---
        string safeMachine = WebUtility.HtmlEncode(vmachineId);
        string htmlBody = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">We received your license request</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            Thank you. Your request for <strong>MACHINE_ID={safeMachine}</strong> is being processed.
          </p>
          <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <li>If payment is needed, you’ll get a secure USDT (TRC20) payment link by email.</li>
            <li>After on-chain confirmation, your license is delivered to the app automatically.</li>
            <li>If you already paid, just reply to this email.</li>
          </ul>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            Questions? Reply here or write <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">RENLEVEX license request received for {safeMachine}</div>
    </td></tr>
  </table>
</body></html>";

        string plain = "We received your license request.\r\n\r\n" +
                       "MACHINE_ID: " + vmachineId + "\r\n\r\n" +
                       "If payment is needed, you'll receive a secure USDT (TRC20) payment link.\r\n" +
                       "After confirmation, your license is delivered to the app automatically.\r\n\r\n" +
                       "Questions? support@vendor.example";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "Your license request was received";
        try { message.ReplyTo.Add(MailboxAddress.Parse("support@vendor.example")); } catch { /* ignore */ }

        var builder = new BodyBuilder { HtmlBody = htmlBody, TextBody = plain };
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }


    /// <summary>
    /// Sends a license request email with encrypted machine data.
    /// </summary>
    /// <param name="vactualUserEmail"></param>
    /// <param name="vsubscription"></param>
    /// <param name="vperformancefee"></param>
    public void mSendLicenseRequest(string vactualUserEmail, string vsubscription, int vperformancefee)
    {
        // Machine ID from the machine name and a persisted local GUID
        string _machineId = $"{Environment.MachineName}_{mGetOrCreateLocalGuid()}";

        // Request data
        DateTime _date = DateTime.UtcNow;
        // The machine ID comes from the machine name plus a GUID file in the user's
        // ApplicationData, so the same profile gives the same ID across runs while another account
        // gets its own. One captured timestamp feeds both the encrypted payload and the displayed
        // request date.
        string requestData = $"MACHINE_ID={_machineId};REQUEST_DATE={_date:o};USER_EMAIL={vactualUserEmail};SUBSCRIPTION={vsubscription};PerformanceFee={vperformancefee}";

        // Encrypt the request
        string _encrypted = mEncryptWithRSA(requestData, rsaPublicKeyXml);

        // Attach and send via email
        string _reqFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LicenseRequest.kpvreq");
        // Uses the same shared temp file name as the other request senders.
        System.IO.File.WriteAllText(_reqFilePath, _encrypted);

        // --- Build HTML (plain-text fallback too) ---
        string safeMachine = WebUtility.HtmlEncode(_machineId);
        string safeUser = WebUtility.HtmlEncode(vactualUserEmail);
        string safeSub = WebUtility.HtmlEncode(vsubscription ?? "N/A");
        // _date is UtcNow, so the UTC label here is accurate.
        string safeTime = WebUtility.HtmlEncode(_date.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));

        string htmlBody = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>

        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">New license request received</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            The encrypted license request file is attached. Details:
          </p>

          <div style=""margin:10px 0 14px"">
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;margin-right:8px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              MACHINE_ID: {safeMachine}
            </span>
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              USER_EMAIL: {safeUser}
            </span>
          </div>

          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"">
            <tr><td style=""font:400 13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
              <strong>Subscription:</strong> {safeSub}<br>
              <strong>Request date:</strong> {safeTime}
            </td></tr>
          </table>

          <p style=""margin:12px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            The client app will auto-load the license after issuance.
          </p>
        </td></tr>

        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            Internal copy. Reply to reach the requester.
          </p>
        </td></tr>
      </table>

      <!-- preheader (hidden) -->
      <div style=""display:none;max-height:0;overflow:hidden"">
        New RENLEVEX Crypto license request: {safeMachine} / {safeUser}
      </div>
    </td></tr>
  </table>
</body></html>";

        string plain =
            $"RENLEVEX Crypto — New license request\r\n\r\n" +
            $"MACHINE_ID: {_machineId}\r\n" +
            $"USER_EMAIL: {vactualUserEmail}\r\n" +
            $"Subscription: {vsubscription}\r\n" +
            $"Request date: {_date:yyyy-MM-dd HH:mm} UTC\r\n\r\n" +
            "Encrypted .kpvreq attached.";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(licenseEmailTo));
        message.Subject = "RENLEVEX Crypto License Request - MACHINE_ID=" + _machineId + " - USER_EMAIL=" + vactualUserEmail;

        // Route replies to the requester
        try { message.ReplyTo.Add(MailboxAddress.Parse(vactualUserEmail)); } catch { /* ignore */ }

        var builder = new BodyBuilder { HtmlBody = htmlBody, TextBody = plain };
        builder.Attachments.Add(_reqFilePath);
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            // Authentication is skipped when smtpUser is empty, for servers that accept
            // unauthenticated submission; the user-object overload always authenticates.
            if (!string.IsNullOrEmpty(smtpUser))
                smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }

        // Sends an acknowledgment email to the user
        mSendAcknowledgmentEmail(vactualUserEmail, _machineId);
    }

    /// <summary>
    /// A plain-text variant whose payload has no PerformanceFee field, so the service falls back to
    /// a fee of 20 for it.
    /// </summary>
    public void mSendLicenseRequestold(string vactualUserEmail, string vsubscription)
    {
        // Machine ID from the machine name and a persisted local GUID
        string _machineId = $"{Environment.MachineName}_{mGetOrCreateLocalGuid()}";

        // Request data
        string requestData = $"MACHINE_ID={_machineId};REQUEST_DATE={DateTime.UtcNow:o};USER_EMAIL={vactualUserEmail};SUBSCRIPTION={vsubscription}";

        // Encrypt the request
        string _encrypted = mEncryptWithRSA(requestData, rsaPublicKeyXml);

        // Attach and send via email
        string _reqFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LicenseRequest.kpvreq");
        System.IO.File.WriteAllText(_reqFilePath, _encrypted);

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(licenseEmailTo));
        message.Subject = "RENLEVEX Crypto License Request - MACHINE_ID=" + _machineId + " - USER_EMAIL=" + vactualUserEmail;

        var builder = new BodyBuilder { TextBody = "Please find attached the encrypted license request file." };
        builder.Attachments.Add(_reqFilePath);
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }

        // Sends an acknowledgment email to the user
        mSendAcknowledgmentEmail(vactualUserEmail, _machineId);
    }

    /// <summary>
    /// The second-stage notice that mProcessLicenseFileAsync sends when vAck is true and no handler
    /// set Assigned.
    /// </summary>
    public void mSendAcknowledgment2Email(string vuserEmail, string vmachineId)
    {
        // --- Build HTML (with plain-text fallback) ---
        string safeMachine = WebUtility.HtmlEncode(vmachineId);
        string htmlBody = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">Your request is in the final stage</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            We’re finalizing the license for <strong>MACHINE_ID={safeMachine}</strong>.
          </p>
          <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <li>If payment is required, a secure USDT (TRC20) link will arrive shortly.</li>
            <li>Once confirmed on-chain, your license is delivered to the app automatically.</li>
          </ul>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            Need help? Reply here or email <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">RENLEVEX license request finalizing for {safeMachine}</div>
    </td></tr>
  </table>
</body></html>";

        string plain = "Your license request is in the final stage.\r\n\r\n" +
                       "MACHINE_ID: " + vmachineId + "\r\n\r\n" +
                       "If payment is required, you will receive a secure USDT (TRC20) link.\r\n" +
                       "After confirmation, your license is delivered to the app automatically.\r\n\r\n" +
                       "Support: support@vendor.example";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "Your license request is in the final stage";
        try { message.ReplyTo.Add(MailboxAddress.Parse("support@vendor.example")); } catch { /* ignore */ }

        var builder = new BodyBuilder { HtmlBody = htmlBody, TextBody = plain };
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }


    /// <summary>
    /// A plain-text variant that takes the user object; its payload has no PerformanceFee field.
    /// </summary>
    public void mSendLicenseRequestold(TBridaVioUser vUser)
    {

        // Request data
        string requestData = $"MACHINE_ID={vUser.LicenseInfo.MachineId};REQUEST_DATE={vUser.LicenseInfo.RequestDate:o};USER_EMAIL={vUser.UserEmail};SUBSCRIPTION={vUser.LicenseInfo.Subscription}";

        // Encrypt the request
        string _encrypted = mEncryptWithRSA(requestData, rsaPublicKeyXml);

        // Attach and send via email
        string _reqFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LicenseRequest.kpvreq");
        System.IO.File.WriteAllText(_reqFilePath, _encrypted);

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(licenseEmailTo));
        // The subject takes the address from LicenseInfo.UserEmail, while the payload and the
        // acknowledgment use vUser.UserEmail.
        message.Subject = "RENLEVEX Crypto License Request - MACHINE_ID=" + vUser.LicenseInfo.MachineId + " - USER_EMAIL=" + vUser.LicenseInfo.UserEmail;

        var builder = new BodyBuilder { TextBody = "Please find attached the encrypted license request file." };
        builder.Attachments.Add(_reqFilePath);
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }

        // Sends an acknowledgment email to the user
        mSendAcknowledgmentEmail(vUser.UserEmail, vUser.LicenseInfo.MachineId);
    }
    /// <summary>
    /// Plain-text acknowledgment, with the machine ID inserted as given and no Reply-To.
    /// </summary>
    public void mSendAcknowledgmentEmailold(string vuserEmail, string vmachineId)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "Your License Request is Received and Under Process";
        message.Body = new MimeKit.TextPart("plain")
        {
            Text = $"Dear User,\n\nWe have received your license request for MACHINE_ID: {vmachineId}.\nOur team is processing your request and you will receive your license request response shortly.\n\n" +
                  $"Regards,\nRENLEVEX Crypto Team"
        };

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }
    /// <summary>
    /// Plain-text "final stage" notice, built the same way as mSendAcknowledgmentEmailold.
    /// </summary>
    public void mSendAcknowledgment2Emailold(string vuserEmail, string vmachineId)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "Your License Request is in the final stage Process";
        message.Body = new MimeKit.TextPart("plain")
        {
            Text = $"Dear User,\n\nWe have received your license request for MACHINE_ID: {vmachineId}.\nOur team is doing the final process on your request. You will receive your license request response shortly.\n\n" +
                  $"Regards,\nRENLEVEX Crypto Team"
        };

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Formats and sends the payment-link mail. Amounts print with up to two decimals in the
    /// invariant culture, so 49.50 becomes 49.5 and 50 stays 50.
    /// </summary>
    private void mSendPaymentLinkEmail(string vuserEmail, string vmachineId, string vInvoiceUrl, decimal vAmountUsd, string vPayCurrency)
    {
        // Human label for currency
        string PayLabel(string p) =>
            string.Equals(p, "usdt-tron", StringComparison.OrdinalIgnoreCase) ? "USDT (TRC20)" :
            string.Equals(p, "usdt-sol", StringComparison.OrdinalIgnoreCase) ? "USDT (Solana)" :
            string.Equals(p, "usdt-erc20", StringComparison.OrdinalIgnoreCase) ? "USDT (ERC20)" :
            (p?.ToUpperInvariant() ?? "USDT");

        // Formatted amount
        string amt = vAmountUsd.ToString("0.##", CultureInfo.InvariantCulture);
        // Known codes map to readable names and anything else is upper-cased. The "bnb-bsc" code
        // that mProcessLicenseFileAsync passes therefore shows as BNB-BSC, and null shows as USDT.
        string payLabel = PayLabel(vPayCurrency);

        // HTML-escape dynamic values
        string safeMachine = WebUtility.HtmlEncode(vmachineId);
        // The encoded copy is used for the visible link text under the button.
        string safeUrl = WebUtility.HtmlEncode(vInvoiceUrl);

        // --- HTML body (inline CSS for email clients) ---
        string htmlBody = $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <!-- header -->
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>

        <!-- hero -->
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">Complete your license activation</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            We received your license request for <strong>MACHINE_ID={safeMachine}</strong>. To activate, please pay using the secure checkout below.
          </p>

          <!-- chips -->
          <div style=""margin:10px 0 14px"">
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;margin-right:8px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              Amount: ${amt} USD
            </span>
            <span style=""display:inline-block;border:1px solid #e5e7eb;border-radius:999px;padding:4px 10px;background:#f8fafc;font:600 12px system-ui,Segoe UI,Arial;color:#334155"">
              Pay in: {WebUtility.HtmlEncode(payLabel)}
            </span>
          </div>

          <!-- CTA -->
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" style=""margin:16px 0 6px""><tr><td>
            <a href=""{vInvoiceUrl}""
               style=""display:inline-block;background:linear-gradient(135deg,#fbbf24,#d97706);color:#111827;text-decoration:none;font:600 14px system-ui;padding:12px 18px;border-radius:999px;border:1px solid #f59e0b;"">
               Pay license — {WebUtility.HtmlEncode(payLabel)}
            </a>
          </td></tr></table>

          <p style=""margin:10px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            Having trouble with the button? Copy &amp; open: <br>
            <span style=""word-break:break-all"">{safeUrl}</span>
          </p>
        </td></tr>

        <!-- details -->
        <tr><td style=""padding:0 24px 8px"">
          <table width=""100%"" role=""presentation""><tr>
            <td valign=""top"" style=""padding:8px 0"">
              <p style=""margin:0 0 6px;font:600 13px system-ui;color:#0f172a"">What happens next</p>
              <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui;color:#334155"">
                <li>The link opens a hosted checkout powered by NOWPayments.</li>
                <li>After on-chain confirmation, your license file is sent to this email automatically.</li>
                <li>If you already paid or the link expired, reply to this email.</li>
              </ul>
            </td>
          </tr></table>
        </td></tr>

        <!-- footer -->
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            Questions? Reply to this email or write
            <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a>
          </p>
        </td></tr>
      </table>

      <!-- preheader (hidden) -->
      <div style=""display:none;max-height:0;overflow:hidden"">
        License payment for MACHINE_ID={safeMachine}. Pay in {payLabel}; license auto-delivers after confirmation.
      </div>
    </td></tr>
  </table>
</body></html>";

        // --- Plain text fallback ---
        string textBody =
$@"RENLEVEX Crypto — License Payment Link

MACHINE_ID: {vmachineId}

Amount: {amt} USD
Pay in: {payLabel}
Payment link: {vInvoiceUrl}

Notes:
- The link opens a hosted checkout powered by NOWPayments.
- After the blockchain confirms your payment, your license will be sent automatically to this email.
- If you already paid or the link expired, please reply to this email.

Regards,
RENLEVEX Crypto Team";

        // --- Compose & send (multipart/alternative) ---
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        // The subject carries the machine ID as given.
        message.Subject = "RENLEVEX Crypto — License Payment Link (MACHINE_ID=" + vmachineId + ")";

        // Reply-To support
        try { message.ReplyTo.Add(MailboxAddress.Parse("support@vendor.example")); } catch { /* ignore */ }

        var builder = new BodyBuilder { HtmlBody = htmlBody, TextBody = textBody };
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            // Uses the same optional authentication as the three-argument request sender.
            if (!string.IsNullOrEmpty(smtpUser))
                smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }


    /// <summary>
    /// Older plain-text payment link. Its currency default is a display label rather than a pay
    /// code, and it prints straight into the text.
    /// </summary>
    public void mSendPaymentLinkEmailold(string vuserEmail, string vmachineId, string vInvoiceUrl,decimal vAmountUsd, string vPayCurrency = "USDT (TRC20)")
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "RENLEVEX Crypto — License Payment Link (MACHINE_ID=" + vmachineId + ")";

        string bodyText =
            "Dear User,\n\nWe received your license request for MACHINE_ID: " + vmachineId + ".\n\n" +
            "To complete activation, please make the payment using the secure checkout link below:\n\n" +
            $"Amount: {vAmountUsd:0.##} USD\n" + "Pay in: " + vPayCurrency + "\n" + "Payment Link: " + vInvoiceUrl + "\n\n" +
            "Notes:\n" +
            "- The link opens a hosted checkout powered by NOWPayments.\n" +
            "- After the blockchain confirms your payment, your license file will be sent to this email automatically.\n" +
            "- If you believe you already paid or the link has expired, please reply to this email.\n\n" +
            "Regards,\nRENLEVEX Crypto Team";

        message.Body = new MimeKit.TextPart("plain")
        {
            Text = bodyText
        };

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// async void, so the caller cannot await completion or catch what TZeptoMailSender throws; the
    /// other TZeptoMailSender wrappers below share this.
    /// </summary>
    public async void mSendAcknowledgmentEmailZepto(string vuserEmail, string vmachineId)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendAcknowledgmentEmail(vuserEmail, vmachineId);
    }

    /// <summary>
    /// Builds a fresh TZeptoMailSender for each call with the sender identity and licenseEmailTo.
    /// </summary>
    public async void mSendAcknowledgment2EmailZepto(string vuserEmail, string vmachineId)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendAcknowledgment2Email(vuserEmail, vmachineId);
    }


    /// <summary>
    /// Sends a test message through TZeptoMailSender; vmachineId is not part of the call.
    /// </summary>
    public async void mSendSmokeTest(string vuserEmail, string vmachineId)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        await mailSender.SendSmokeTestAsync(vuserEmail);
    }

    /// <summary>
    /// A minimal request sent through TZeptoMailSender. Its payload holds only the machine ID, date
    /// and email, so the service sees no subscription, prices it at 0 and uses a fee of 20.
    /// </summary>
    public async void mSendLicenseRequestZepto(string vactualUserEmail)
    {
        // Whitespace-only addresses also count as missing.
        if (string.IsNullOrWhiteSpace(vactualUserEmail))
            throw new ArgumentNullException(nameof(vactualUserEmail));

        // Local machine id
        string machineId = $"{Environment.MachineName}_{mGetOrCreateLocalGuid()}";

        // Request data
        string requestData =
            $"MACHINE_ID={machineId};REQUEST_DATE={DateTime.UtcNow:o};USER_EMAIL={vactualUserEmail}";

        // Encrypt with RSA public key
        string encrypted = mEncryptWithRSA(requestData, rsaPublicKeyXml);

        // Create the temp .kpvreq file
        string reqFilePath = Path.Combine(Path.GetTempPath(), "LicenseRequest.kpvreq");
        File.WriteAllText(reqFilePath, encrypted);

        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendLincenseRequest(vactualUserEmail, machineId, licenseEmailTo, reqFilePath);
    }

        /// <summary>
        /// Builds the payload from the stored license info. The value sent as USER_EMAIL is
        /// vUser.UserEmail, and no subscription is included.
        /// </summary>
        public async void mSendLicenseRequestZepto(TBridaVioUser vUser)
    {
        if (vUser == null) throw new ArgumentNullException(nameof(vUser));
        // nameof on a member access yields just "LicenseInfo" as the reported parameter name.
        if (vUser.LicenseInfo == null) throw new ArgumentNullException(nameof(vUser.LicenseInfo));
        if (string.IsNullOrWhiteSpace(vUser.UserEmail)) throw new ArgumentNullException(nameof(vUser.UserEmail));

        string machineId = vUser.LicenseInfo.MachineId;
        string requestDate = vUser.LicenseInfo.RequestDate.ToString("o", CultureInfo.InvariantCulture);
        string subscription = vUser.UserEmail;

        string requestData =
            $"MACHINE_ID={machineId};REQUEST_DATE={requestDate};USER_EMAIL={subscription}";

        string encrypted = mEncryptWithRSA(requestData, rsaPublicKeyXml);

        string reqFilePath = Path.Combine(Path.GetTempPath(), "LicenseRequest.kpvreq");
        File.WriteAllText(reqFilePath, encrypted);

        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendLincenseRequest(subscription, machineId, licenseEmailTo, reqFilePath);
    }


    /// <summary>
    /// Picks the subject from the whole days between today's UTC date and the expiry's date part,
    /// then sends HTML plus text over SMTP, always authenticating.
    /// </summary>
    public void mSendRenewalEmail(string vuserEmail, DateTime vexpirationDate)
    {
        if (string.IsNullOrWhiteSpace(vuserEmail))
            throw new ArgumentException("vuserEmail is required");

        var today = DateTime.UtcNow.Date;
        var expDate = vexpirationDate.Date;
        // Both sides are cut to midnight, so the difference is a whole number of days. An expiry
        // three days ahead at any hour gives 3, and yesterday gives -1.
        int daysLeft = (int)(expDate - today).TotalDays;

        string subject;
        // Thresholds: negative means expired, 0 means today, 1 to 7 gives a countdown, and more
        // than 7 gives the generic reminder.
        if (daysLeft < 0)
            subject = "Your RENLEVEX Crypto License Has Expired – Renew to Resume Service";
        else if (daysLeft == 0)
            subject = "RENLEVEX Crypto License Expires Today – Renew Now";
        else if (daysLeft <= 7)
            subject = $"RENLEVEX Crypto License Expires Soon – {daysLeft} Day(s) Left";
        else
            subject = "RENLEVEX Crypto License Renewal Reminder";

        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = subject;

        // Unsubscribe link
        var unsubscribeUrl = new System.Uri("https://vendor.example/unsubscribe");

        string htmlBody = mBuildRenewalHtml(vuserEmail, expDate, daysLeft, unsubscribeUrl);
        string textFallback = mBuildRenewalTextFallback(vuserEmail, expDate, daysLeft);

        var builder = new BodyBuilder
        {
            TextBody = textFallback,
            HtmlBody = htmlBody
        };
        message.Body = builder.ToMessageBody();

        using var smtp = new MailKit.Net.Smtp.SmtpClient();
        smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
        smtp.Authenticate(smtpUser, smtpPass);
        smtp.Send(message);
        smtp.Disconnect(true);
    }

    /// <summary>
    /// A null Uri falls back to the default unsubscribe page. The urgency sentence follows the same
    /// bands as the subject, except that 1 to 7 days and more than 7 share one sentence with the
    /// date and the count.
    /// </summary>
    private static string mBuildRenewalHtml(string userEmail, DateTime expirationDate, int daysLeft, Uri unsubscribeUrl)
    {
        string safeUser = WebUtility.HtmlEncode(userEmail);
        string unsub = unsubscribeUrl != null ? unsubscribeUrl.ToString() : "https://vendor.example/unsubscribe";
        string expStr = expirationDate.ToString("yyyy-MM-dd");
        string urgency = daysLeft < 0 ? "Your license has expired." :
                         daysLeft == 0 ? "Your license expires <strong>today</strong>." :
                         $"Your license will expire on <strong>{expStr}</strong> ({daysLeft} day(s) left).";

        return $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">License renewal reminder</p>
          <p style=""margin:0 0 12px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            Hello <strong>{safeUser}</strong>, {urgency}
          </p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            Renew now to avoid any interruption in automated trading and updates.
          </p>
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" style=""margin:16px 0 6px""><tr><td>
            <a href=""https://vendor.example/renew?utm_source=email&utm_medium=renewal&utm_campaign=reminder""
               style=""display:inline-block;background:linear-gradient(135deg,#fbbf24,#d97706);color:#111827;text-decoration:none;font:600 14px system-ui;padding:12px 18px;border-radius:999px;border:1px solid #f59e0b;"">
               Renew License
            </a>
          </td></tr></table>
          <p style=""margin:8px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            Questions? Write <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a> ·
            <a href=""{unsub}"" style=""color:#64748b;text-decoration:underline"">Unsubscribe</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">
        License renewal reminder. Renew now to avoid service interruption.
      </div>
    </td></tr>
  </table>
</body></html>";
    }

    /// <summary>
    /// Text twin of mBuildRenewalHtml, with the same urgency bands and no markup.
    /// </summary>
    private static string mBuildRenewalTextFallback(string userEmail, DateTime expirationDate, int daysLeft)
    {
        string expStr = expirationDate.ToString("yyyy-MM-dd");
        string urgency = daysLeft < 0 ? "Your license has expired." :
                         daysLeft == 0 ? "Your license expires today." :
                         $"Your license will expire on {expStr} ({daysLeft} day(s) left).";

        return
$@"License renewal reminder

User: {userEmail}
{urgency}

Renew now to avoid any interruption in service.
Renewal: https://vendor.example/renew
Support: support@vendor.example
";
    }

    /// <summary>
    /// Older renewal mail, which states the date only, without a days-left band.
    /// </summary>
    public void mSendRenewalEmailold(string vuserEmail, DateTime vexpirationDate)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "RENLEVEX Crypto License Renewal Reminder";

        var builder = new BodyBuilder
        {
            TextBody = $"Dear User,\n\nYour license will expire on {vexpirationDate:yyyy-MM-dd}. " +
                          $"Please renew your license to avoid any interruption in service.\n\nRegards,\nRENLEVEX Crypto Team",
            HtmlBody = $@"
            <p>Dear User,</p>
            <p>Your license will expire on <strong>{vexpirationDate:yyyy-MM-dd}</strong>.</p>
            <p>Please renew your license to avoid any interruption in service.</p>
            <br/>
            <p>Regards,<br/>RENLEVEX Crypto Team</p>"
        };
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Passes the raw expiry to TZeptoMailSender, which does its own formatting.
    /// </summary>
    public async void mSendRenewalEmailZepto(string vuserEmail, DateTime vexpirationDate)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendRenewalEmail(vuserEmail, vexpirationDate);
    }

    /// <summary>
    /// TZeptoMailSender counterpart of mSendLicenseProcessedEmail.
    /// </summary>
    public async void mSendLicenseProcessedEmailZepto(string vuserEmail, string vmachineId)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendLicenseProcessedEmail(vuserEmail, vmachineId);
    }

    /// <summary>
    /// Older processed notice that inserts the machine ID into the HTML without encoding.
    /// </summary>
    public void mSendLicenseProcessedEmailold(string vuserEmail, string vmachineId)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));
        message.Subject = "Your License Has Been Processed and Sent";
        var builder = new BodyBuilder();
        builder.TextBody =
            "Dear User,\n\n" +
            $"Your license request for MACHINE_ID: {vmachineId} has been successfully processed.\n\n" +
            "The signed license file has been sent to your email as an attachment.\n\n" +
            "To activate your license, please do one of the following:\n" +
            "- Restart your application to automatically load the new license key.\n" +
            "- Or, within the application, click the “Get License Key” button to retrieve it.\n" +
            "- Alternatively, you can manually upload the license file using the “Upload License Key” option.\n\n" +
            "If you need any assistance, please contact our support team.\n\n" +
            "Thank you for choosing RENLEVEX Crypto.\n\n" +
            "Regards,\n" +
            "RENLEVEX Crypto Team";

        builder.HtmlBody =
            "<p>Dear User,</p>" +
            $"<p>Your license request for <b>MACHINE_ID: {vmachineId}</b> has been successfully processed.</p>" +
            "<p>The signed license file has been sent to your email as an attachment.</p>" +
            "<p>To activate your license, please do one of the following:</p>" +
            "<ul>" +
            "<li>Restart your application to automatically load the new license key.</li>" +
            "<li>Or, within the application, click the <b>Get License Key</b> button to retrieve it.</li>" +
            "<li>Alternatively, you can manually upload the license file using the <b>Upload License Key</b> option.</li>" +
            "</ul>" +
            "<p>If you need any assistance, please contact our support team.</p>" +
            "<p>Thank you for choosing <b>RENLEVEX Crypto</b>.</p>" +
            "<p>Regards,<br/>RENLEVEX Crypto Team</p>";

        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Takes the subject and both bodies from the builders below and sends them over SMTP, always
    /// authenticating.
    /// </summary>
    public void mSendLicenseProcessedEmail(string vuserEmail, string vmachineId)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(vuserEmail));

        var builder = new BodyBuilder();

        if (string.IsNullOrWhiteSpace(vuserEmail))
            throw new ArgumentException("vuserEmail is required");

        // A blank machine ID is shown as UNKNOWN instead of leaving an empty field in both parts.
        if (string.IsNullOrWhiteSpace(vmachineId))
            vmachineId = "UNKNOWN";

        string subject = "Your RENLEVEX Crypto License Has Been Processed";
        var unsubscribeUrl = new System.Uri("https://vendor.example/unsubscribe");

        // Build final HTML + text
        string htmlBody = mBuildLicenseProcessedHtml(vuserEmail, vmachineId, unsubscribeUrl);
        string textFallback = mBuildLicenseProcessedTextFallback(vuserEmail, vmachineId);

        builder.TextBody = textFallback;
        builder.HtmlBody = htmlBody;

        message.Subject = subject;
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Encodes the user and machine values for HTML; a null unsubscribe Uri falls back to the
    /// default page.
    /// </summary>
    private static string mBuildLicenseProcessedHtml(string userEmail, string machineId, Uri unsubscribeUrl)
    {
        string safeUser = WebUtility.HtmlEncode(userEmail);
        string safeMachine = WebUtility.HtmlEncode(machineId);
        string unsub = unsubscribeUrl != null ? unsubscribeUrl.ToString() : "https://vendor.example/unsubscribe";

        return $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">Your license request is processed</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            Hello <strong>{safeUser}</strong>, we’ve successfully processed your request for:
          </p>
          <p style=""margin:0 0 12px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <strong>Machine ID:</strong> {safeMachine}
          </p>
          <p style=""margin:0 0 12px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            The signed license file has been sent to your inbox as an attachment in a separate email.
          </p>
          <p style=""margin:0 0 8px;font:600 13px system-ui,Segoe UI,Arial;color:#0f172a"">How to activate</p>
          <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <li>Restart the app to auto-load the new license, or</li>
            <li>In the app, click <strong>Get License Key</strong>, or</li>
            <li>Import the file via <strong>Upload License Key</strong>.</li>
          </ul>
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" style=""margin:16px 0 6px""><tr><td>
            <a href=""https://vendor.example/help/licensing?utm_source=email&utm_medium=status&utm_campaign=license_processed""
               style=""display:inline-block;background:linear-gradient(135deg,#fbbf24,#d97706);color:#111827;text-decoration:none;font:600 14px system-ui;padding:12px 18px;border-radius:999px;border:1px solid #f59e0b;"">
               Licensing Help
            </a>
          </td></tr></table>
          <p style=""margin:8px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            Need assistance? Email <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a> ·
            <a href=""{unsub}"" style=""color:#64748b;text-decoration:underline"">Unsubscribe</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">
        License processed; check your inbox for the signed license attachment and load it in the app.
      </div>
    </td></tr>
  </table>
</body></html>";
    }

    /// <summary>
    /// Text twin of mBuildLicenseProcessedHtml, with values inserted as given.
    /// </summary>
    private static string mBuildLicenseProcessedTextFallback(string userEmail, string machineId)
    {
        return
$@"Your RENLEVEX Crypto license request has been processed.

User: {userEmail}
Machine ID: {machineId}

The signed license file was sent to your inbox as an attachment.

Activate it by restarting the app (auto-load), or use:
- Get License Key
- Upload License Key

Help: support@vendor.example
";
    }


    /// <summary>
    /// Treats a file as ready once it opens with FileShare.None, meaning no other handle holds it.
    /// An IOException counts as busy, and false comes back after `retries` failed attempts spaced
    /// delayMs apart. With 3 retries and 2000 ms that is up to about six seconds. Cancellation
    /// during a delay throws TaskCanceledException.
    /// </summary>
    private static async Task<bool> IsFileReadyAsync(string path, int retries, int delayMs, CancellationToken ct)
    {
        for (var i = 0; i < retries; i++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                if (fs.Length >= 0)
                {
                    return true;
                }
            }
            catch (IOException)
            {
                // Still being written or locked, retry
            }

            await Task.Delay(delayMs, ct);
        }

        return false;
    }

    /// <summary>
    /// Process the local license every x seconds while the app is running to be sure that it is not expired
    /// </summary>
    /// <param name="vWatchFolder"></param>
    /// <param name="ct"></param>
    public async Task<(bool ok, bool found)> mProcessLocalLicense(string vPassword, string vWatchFolder, CancellationToken ct, bool vAppIsRestarting)
    {
        // Scans only the top folder, oldest creation time first, and materializes the list so its
        // Count can be checked in the loop.
        var files = Directory.EnumerateFiles(vWatchFolder, "*.kpvlic", SearchOption.TopDirectoryOnly)
                             .OrderBy(f => File.GetCreationTimeUtc(f))
                             .ToList();

        // The loop stops at the first license that reaches validation. Only skipped files and
        // files whose processing throws move on to the next one.
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // Skip the currently selected license when not restarting and other licenses exist
                if ((currentLicenseFile != null) && (currentLicenseFile.Trim().Length > 0) && (file.Contains(currentLicenseFile) && (!vAppIsRestarting) && (files.Count>1)))
                {
                    // Skips the active license on routine passes when other files exist, so a
                    // newly arrived file gets checked instead. On restart, or when it is the only
                    // file, it is validated again.
                    continue;
                }

                // Wait a moment in case it's still being written
                if (!await IsFileReadyAsync(file, retries: 3, delayMs: 2000, ct: ct))
                    throw new IOException($"File still locked after retries: {file}");
                (bool _valid,bool _found, bool _expired) = await mValidateLicense(vPassword,file, true, ct, vAppIsRestarting);
                // When found, records the file name for later skips and returns validity in the
                // first slot and the expired flag in the second.
                if (_found == true)
                {
                    currentLicenseFile = System.IO.Path.GetFileName(file);
                    return (_valid, _expired);
                }
                // A file that fails validation without throwing still ends the scan here, so later
                // files wait for the next tick.
                return (false, _expired);

            }
            catch (Exception)
            {
            }
        }

        // Reached when the folder has no files, when all of them were skipped, or when every
        // attempt threw.
        return (false, false);
    }

    /// <summary>
    /// Returns a new GUID passed through TDpapiHelper.mProtect and Base64-encoded. Each call draws
    /// a fresh key, so callers embed it in the request data once and then reuse it.
    /// </summary>
    public static string mGenLicKey(){
        return Convert.ToBase64String(TDpapiHelper.mProtect( Guid.NewGuid().ToString()));
    }

    /// <summary>
    /// Search and process the pending license requests
    /// </summary>
    /// <param name="vWatchFolder"></param>
    /// <param name="ct"></param>
    public async Task mProcessPendingLicense(string vWatchFolder, CancellationToken ct)
    {
        // Retries requests that mProcessLicenseFileAsync parked as .pending, oldest first.
        var files = Directory.EnumerateFiles(vWatchFolder, "*.pending", SearchOption.TopDirectoryOnly)
                             .OrderBy(f => File.GetCreationTimeUtc(f))
                             .ToList();

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                if (!await IsFileReadyAsync(file, retries: 3, delayMs: 2000, ct: ct))
                {
                    string _message = $"File still locked after retries: {file}";
                    // The lock message is reported before throwing so the status screen shows it.
                    // The catch below then renames the file to .fail, which takes it out of later
                    // *.pending scans.
                    OnStatusMessage?.Invoke(_message);
                    throw new IOException(_message);
                }

                    // Process the pending request file
                    string _licensepath = System.IO.Path.Combine(vWatchFolder, System.Guid.NewGuid().ToString() + ".kpvlic");
                // vAck is false because the acknowledgment already went out on first receipt;
                // vFromEmail is true so a payment link can still be resent. A new GUID-named
                // .kpvlic path is reserved on each attempt but is written only if a license is
                // issued.
                bool ok = await mProcessLicenseFileAsync(file, _licensepath, vAck:false, vFromEmail:true, default);

                // Rename so we don't reprocess
                var _finalpathreq = ok
                    ? Path.ChangeExtension(file, ".completed")
                    : file;

                // A false result keeps the .pending name for the next pass.
                if (file != _finalpathreq)

                    mSafeRename(file, _finalpathreq);

            }
            catch (Exception)
            {
                // Mark the request as failed
                try
                {
                    // Any exception, including one from mProcessLicenseFileAsync, marks the
                    // request .fail; mSafeRename replaces an existing .fail file of the same name.
                    string _finalreqPath = Path.ChangeExtension(file, ".fail");
                    mSafeRename(file, _finalreqPath);
                }
                catch { /* ignore secondary failures */ }
            }
        }
    }

    /// <summary>
    /// Get the latest payment status of an invoice from NowPayments
    /// </summary>
    /// <param name="invoiceId"></param>
    /// <param name="machineId"></param>
    private async Task<string> mGetLatestPaymentStatus(string invoiceId, string machineId)
    {
        // This default is returned when login fails or no payment is found, so callers cannot tell
        // "no data" from a real waiting status.
        string _result = "waiting";

        using var _http = TNowPaymentsClient.CreateClient(nowPaymentsKey1, nowPaymentsHost);
        using var nowpayclient = new TNowPaymentsClient(_http);

        // reuse cached token if still valid
        if (_cacheToken == null || !_cacheToken.IsValid(TimeSpan.FromSeconds(30)))
        {
            // A null login leaves _cacheToken unchanged, and the method returns "waiting".
            var login = await nowpayclient.GetJwtAsync(nowPayEmail, nowPayPass);
            if (login == null) return _result;
            _cacheToken = login;
        }

        // set the bearer header
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cacheToken.AuthToken);

        // Looks the payment up by invoice and machine together; a null result keeps the default.
        var latest = await nowpayclient.GetLatestPaymentAsync(invoiceId, machineId);
        if (latest != null)
        {
            _result = latest.PaymentStatus;
        }
        
        return _result;
    }

    /// <summary>
    /// mSafeRename helper to rename the requested file
    /// </summary>
    /// <param name="src"></param>
    /// <param name="dst"></param>
    private static void mSafeRename(string src, string dst)
    {
        // Deleting first lets the move replace an existing target. File.Move throws if src is
        // missing, and the delete is not undone if the move then fails.
        if (File.Exists(dst)) File.Delete(dst);
        File.Move(src, dst);
    }

    /// <summary>
    /// mIssueAndSendLicense - Generate and send a license file to the user after we verify the payment on Nowpayments
    /// </summary>
    /// <param name="requestData"></param>
    /// <param name="licenseFilePath"></param>
    /// <param name="expiry"></param>
    /// <param name="valid"></param>
    /// <param name="userEmail"></param>
    /// <param name="machineId"></param>
    /// <param name="reqFilePath"></param>
    /// <param name="invoiceId"></param>
    /// <param name="subscription"></param>
    /// <param name="performancefee"></param>
    /// <param name="messagechannel"></param>
    private void mIssueAndSendLicense(
     string requestData,
     string licenseFilePath,
     DateTime expiry,
     bool valid,
     string userEmail,
     string machineId,
     string reqFilePath,
     string invoiceId,
     string subscription,
     int performancefee,
     string messagechannel)
    {
        // Order matters: sign and write the license, mail it, mail the processed notice, raise the
        // event, then rename the request. An exception at any step leaves the request under its
        // old name, so it is processed again.
        string _message = $"Issueing License Requests for {userEmail} machine :{machineId}";
        OnStatusMessage?.Invoke(_message);

        // 1) Create the signed license file
        mGenerateDataSignedLicense(requestData, licenseFilePath, expiry, valid, performancefee, messagechannel);

        // 2) Email it to the user (signed attachment)
        mSendLicenseEmail(userEmail, machineId, licenseFilePath);

        // 3) Send the license processed email
        mSendLicenseProcessedEmail(userEmail, machineId);

        // Notification to the Renlevex Crypto Service screen
        LicenseResponseEventArgs _argsR = new LicenseResponseEventArgs(
            userEmail, machineId, true, true, invoiceId, subscription, performancefee, messagechannel, expiry);

        // Delivered and Paid are both true, and the expiry is the one the license was signed with.
        OnDeliveryLicenseRequest?.Invoke(this, _argsR);

        // 4) Mark the request as completed
        string _finalreqPath = Path.ChangeExtension(reqFilePath, ".completed");
        // The rename to .completed is the last step, and it is what takes the request out of the
        // .pending scan.
        mSafeRename(reqFilePath, _finalreqPath);
    }


    /// <summary>
    /// Check if there is some unpaid invoice buy checking with the nowpayments service
    /// </summary>
    /// <param name="machineId"></param>
    /// <returns></returns>
    public async Task<(bool isPaid, string invoiceId)> mCheckInvoicePaid(string machineId)
    {
        // Find latest unpaid invoice
        var unpaid = mFindLatestUnpaidByMachineId(machineId);
        // Only the latest unpaid invoice for the machine is checked. With none, the result is
        // (false, null) and the payment service is not contacted.
        string _invoiceId = null;
        bool _ispaid = false;
        if (unpaid != null)
        {
            _invoiceId = unpaid.InvoiceId;
            string _invoiceUrl = unpaid.InvoiceUrl;

            // Poll for final status
            _ispaid = await mCheckInvoicePaid(_invoiceId, machineId);
        }
        return (_ispaid, _invoiceId);

    }

    /// <summary>
    /// Create an invoice with the NowPayments and return the InvoiceId and InvoiceUrl
    /// </summary>
    /// <param name="amountUsd"></param>
    /// <param name="machineId"></param>
    /// <param name="userEmail"></param>
    public async Task<(string invoiceId, string InvoiceUrl)> mCreateInvoice(decimal amountUsd, string machineId, string userEmail, string payCurrency)
    {
        // Creates and saves an invoice for a machine without mailing anything.
        string _invoiceId = "";
        string _invoiceUrl = "";

        TNowPaymentsInvoiceResponse _resp = await mCreateNowPaymentsInvoiceAsync(
            priceUsd: amountUsd,
            orderId: machineId,
            payCurrency: payCurrency,
            successUrl: "https://vendor.example/license-success",
            cancelUrl: "https://vendor.example/license-cancel"
        );

        // Any status other than "created", compared case-insensitively and including the "error"
        // default, returns empty strings and saves nothing.
        if (_resp == null || !_resp.PaymentStatus.Equals("created", StringComparison.OrdinalIgnoreCase))
        {
            return ("", "");
        }

        _invoiceId = _resp.Id;
        _invoiceUrl = _resp.InvoiceUrl;

        // Persist invoice BEFORE sending link (prevents race on webhook/polling)
        mSaveInvoice(new TBridaVioInvoice
        {
            InvoiceId = _invoiceId,
            MachineId = machineId,
            UserEmail = userEmail,
            AmountUsd = amountUsd,
            PayCurrency = payCurrency,
            Status = nameof(TNowPaymentsStatus.waiting),
            InvoiceUrl = _invoiceUrl,
            CreatedAt = DateTime.UtcNow
        });
       
        // The invoice is already stored with status waiting, so a later status check can find it
        // before the caller sends the link.
        return (_invoiceId, _invoiceUrl);

    }

    /// <summary>
    /// Check invoice status with the NowPayments
    /// </summary>
    /// <param name="invoiceid"></param>
    /// <param name="machineId"></param>
    /// <returns></returns>
    public async Task<bool> mCheckInvoicePaid(string invoiceid, string machineId)
    {

        // Delegates to mGetLatestPaymentStatus, which returns "waiting" when it finds nothing, and
        // lets TNowPaymentsClient.mIsPaidStatus decide which statuses count as paid.
        string _paymenstatus = await mGetLatestPaymentStatus(invoiceid, machineId);


        return TNowPaymentsClient.mIsPaidStatus(_paymenstatus); // e.g., "waiting", "confirming", "finished", 
    }


    /// <summary>
    /// Process the license file request from the user, check if the payment is done in NowPayments
    /// </summary>
    /// <param name="reqFilePath"></param>
    /// <param name="licenseFilePath"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    private async Task<bool> mProcessLicenseFileAsync(string reqFilePath, string licenseFilePath, bool vAck, bool vFromEmail, CancellationToken ct = default)
    {
        // Returns true only when a license was issued; every waiting, rejected or failed path
        // returns false. Depending on the path, the request ends up as .completed, as .pending, or
        // under its current name.
        string _message = string.Empty;

        // Read before the try, so a missing file throws to the caller instead of returning false.
        string reqFilecontent = File.ReadAllText(reqFilePath);
        string decryptedData;

        // --- 1) Decrypt request
        try
        {
            // A wrong key or altered text throws CryptographicException, and malformed Base64
            // throws FormatException; both become a status message and a false result.
            decryptedData = mDecryptWithRSA(reqFilecontent, rsaPrivateKeyXml);
        }
        catch (Exception _ex)
        {
            _message = "Decrypt file Error : " + _ex.Message;
            OnStatusMessage?.Invoke(_message);
            return false;
        }

        // --- 2) Extract fields
        string machineId = mExtractValue(decryptedData, "MACHINE_ID");
        string userEmail = mExtractValue(decryptedData, "USER_EMAIL");
        // The key lookup is case-insensitive, so this finds the SUBSCRIPTION field the senders
        // write.
        string subscription = mExtractValue(decryptedData, "Subscription");
        int performanceFee = 20;

        // TryParse sets performanceFee to 0 when the field is missing or not numeric, overwriting
        // the initial 20. The check below restores 20, so an explicit 0 in the request also
        // becomes 20.
        _ = int.TryParse(mExtractValue(decryptedData, "PerformanceFee"), out performanceFee);

        string licenseKey = null;

        if (performanceFee == 0)
            performanceFee = 20;

        try
        {
            // mExtractValue returns null rather than throwing for an absent key, so licenseKey
            // stays null for requests that carry none.
            licenseKey = mExtractValue(decryptedData, "LicenseKey");
        }
        catch { }

        // Null when the request omits it; it is then written into the license as an empty
        // MessageChannel value.
        string messageChannel = mExtractValue(decryptedData, "MessageChannel");

        _message = "Extract info: " + machineId + "," + userEmail + "," + subscription;
        OnStatusMessage?.Invoke(_message);

        // Both identifiers are required because every later step depends on them: invoice lookup,
        // mail and file names. A request missing either returns here without being renamed.
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(userEmail))
        {
            return false;
        }

        // Keep each request file separate (pending vs new)
        bool _isPendingFile = string.Equals(Path.GetExtension(reqFilePath), ".pending", StringComparison.OrdinalIgnoreCase);
        // A fresh .kpvreq file will be parked under the same base name with .pending, while a file
        // that is already .pending keeps its path.
        string pendingPath = _isPendingFile ? reqFilePath : Path.ChangeExtension(reqFilePath, ".pending");

        // Default expiry
        DateTime _expirymonths = DateTime.UtcNow.AddMonths(12);

        // Emit request event
        var _args = new LicenseRequestEventArgs(userEmail, machineId, vFromEmail, licenseKey);
        _args.Subscription = subscription;
        if (vFromEmail)
            _args.NewRequest = true;

        _message = "Start authorization of request" + _args.UserId;
        OnStatusMessage?.Invoke(_message);

        try
        {
            // Handlers run synchronously and may set the decision fields; any exception one throws
            // ends processing with false.
            OnAuthorizedLicenseRequest?.Invoke(this, _args);
        }
        catch
        {
            return false;
        }

        _message = "End authorization of request" + _args.UserId;
        OnStatusMessage?.Invoke(_message);

        bool _grant = _args.Granted;
        bool _delivered = _args.Delivered;
        // The handler's expiry wins; otherwise twelve months from now is used, and only on the
        // fast path.
        var _expiry = _args.Expiry ?? _expirymonths;

        // --- 3) Fast-grant path: already approved and not yet delivered
        if (_grant && !_delivered)
        {
            // Ensure the LicenseKey exists in the request payload
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                // A generated key is appended to the decrypted text, so it is signed into the
                // license along with the original fields.
                licenseKey = mGenLicKey();
                decryptedData += ";LicenseKey=" + licenseKey;  // keep in the request string
            }

            // Check whether the invoice is paid
            var _invresult = await mCheckInvoicePaid(machineId);

            // A granted request still needs a paid invoice. If it is unpaid, control falls through
            // to the invoice logic below rather than returning.
            if (_invresult.isPaid)
            {
                _args.ValidLicense = true;
                // Issues with the handler-chosen expiry, and with validity true, since both flags
                // are true at this point.
                mIssueAndSendLicense(decryptedData, licenseFilePath, _expiry, (_grant && _args.ValidLicense), userEmail, machineId, reqFilePath, _invresult.invoiceId, subscription, performanceFee, messageChannel);
                return true; // finished
            }
        }
        // Unpaid invoices come first. When none exists, the latest paid one from
        // mFindLatestPaidByMachineId is reused, so an earlier paid invoice can lead straight to
        // issuing below.
        var existing = mFindLatestUnpaidByMachineId(machineId);   // any unpaid, not only today
        if (existing == null)
        {
            // Otherwise the latest paid invoice
            existing = mFindLatestPaidByMachineId(machineId);
        }

        string invoiceId;
        string invoiceUrl;

        if (existing !=null)
        {
            // Reuse
            invoiceId = existing.InvoiceId;
            invoiceUrl = existing.InvoiceUrl;

            // Refresh status (in case webhook didn’t touch it)
            var latest = await mGetLatestPaymentStatus(invoiceId, machineId);
            // The refreshed status is stored even when it is the "waiting" default.
            if (!string.IsNullOrEmpty(latest))
            {
                mUpdateInvoiceStatus(invoiceId, latest);
                if (TNowPaymentsClient.mIsPaidStatus(latest))
                {
                    // issue and return
                    if (string.IsNullOrWhiteSpace(licenseKey))
                    {
                        licenseKey = mGenLicKey();
                        decryptedData += ";LicenseKey=" + licenseKey;
                    }
                    // On this path the expiry follows the subscription, so 3Month gives three
                    // months from now, and any handler expiry is ignored.
                    _expiry = mGetSubscriptionExpiryDate(subscription);
                    _args.ValidLicense = true;
                    mIssueAndSendLicense(decryptedData, licenseFilePath, _expiry, _args.ValidLicense, userEmail, machineId, reqFilePath, invoiceId, subscription, performanceFee, messageChannel);
                    mUpdateInvoiceStatus(invoiceId, "completed");
                    return true;
                }
            }

           

            if (vFromEmail)
            {
                // The second-stage acknowledgment goes out only when vAck is true and no handler
                // set Assigned; mProcessPendingLicense passes vAck false, so retries never repeat
                // it.
                if (vAck && !_args.Assigned)
                    mSendAcknowledgment2Email(userEmail, machineId);

                // Only resend if last email > 24h ago
                if (existing !=null)
                {
                    // Resends the link at most once a day, only when the last send was at least 24
                    // hours ago. Sent 25 hours ago means a resend; sent 23 hours ago means
                    // waiting.
                    if (existing.EmailedAt <= DateTime.UtcNow.AddDays(-1))
                    {
                        decimal amountUsd = mGetSubscription(subscription);
                        // The amount comes from the request's subscription price, not from the
                        // stored invoice amount.
                        mSendPaymentLinkEmail(userEmail, machineId, invoiceUrl, amountUsd, "bnb-bsc");
                        mMarkInvoiceEmailed(invoiceId);
                    }
                }
            }

            // keep pending file
            if (!_isPendingFile) mSafeRename(reqFilePath, pendingPath);

            // Reports the waiting state with the invoice ID so the service screen can show which
            // invoice is outstanding.
            OnDeliveryLicenseRequest?.Invoke(this, new LicenseResponseEventArgs(userEmail, machineId, false, false, invoiceId));

            return false;
        }


        // --- 5) No existing invoice -> create a new one (and persist) BEFORE sending the link
        decimal _amountUsd = mGetSubscription(subscription);

        // New invoices are priced from the subscription tag and fixed to the bnb-bsc pay currency.
        var resp = await mCreateNowPaymentsInvoiceAsync(
            priceUsd: _amountUsd,
            orderId: machineId,
            payCurrency: "bnb-bsc",
            successUrl: "https://vendor.example/license-success",
            cancelUrl: "https://vendor.example/license-cancel"
        );

        // On failure the request keeps its current name and nothing is mailed. When called from
        // mProcessLicenseRequests, a .kpvreq file left like this is deleted afterwards.
        if (resp == null || !resp.PaymentStatus.Equals("created", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        invoiceId = resp.Id;
        invoiceUrl = resp.InvoiceUrl;

        // Persist invoice BEFORE sending link (prevents race on webhook/polling)
        mSaveInvoice(new TBridaVioInvoice
        {
            InvoiceId = invoiceId,
            MachineId = machineId,
            UserEmail = userEmail,
            AmountUsd = _amountUsd,
            PayCurrency = "bnb-bsc",
            Status = nameof(TNowPaymentsStatus.waiting),
            InvoiceUrl = invoiceUrl,
            CreatedAt = DateTime.UtcNow
        });

        // --- 6) Send "final stage" ACK (optional) and the NEW invoice link
        if (vFromEmail)
        {
            // Uses the same acknowledgment rule as the reuse branch: vAck true and Assigned false.
            if (vAck && !_args.Assigned)
                mSendAcknowledgment2Email(userEmail, machineId);



            // The link mail and the emailed mark happen only for vFromEmail; without it the
            // invoice exists but the user is not told.
            mSendPaymentLinkEmail(userEmail, machineId, invoiceUrl, _amountUsd, "bnb-bsc"); // email with redirect_url/invoice_url
            mMarkInvoiceEmailed(invoiceId);
        }

        // Keep pending file
        if (!_isPendingFile)
            mSafeRename(reqFilePath, pendingPath);

        _message = "Processing ending for request - starting delivery for " + _args.UserId;
        OnStatusMessage?.Invoke(_message);

        // The waiting event carries the new invoice ID.
        OnDeliveryLicenseRequest?.Invoke(this, new LicenseResponseEventArgs(userEmail, machineId, false, false, invoiceId));

        // False means not issued yet; the .pending file carries the request into the next scan.
        return false;
    }

    /// <summary>
    /// Verify payment and issue license; else create/check invoice and send payment link.
    /// </summary>
    private async Task<bool> mProcessLicenseFileAsyncOld3(string reqFilePath, string licenseFilePath, bool vAck, bool vFromEmail, CancellationToken ct = default)
    {
        // --- 1) Decrypt request
        string encryptedData = File.ReadAllText(reqFilePath);
        // Older flow: the same decrypt, authorize and fast-grant steps, but the fast grant issues
        // without any payment check, and invoices are fixed at 50 USD in usdt-tron.
        string decryptedData;
        try
        {
            decryptedData = mDecryptWithRSA(encryptedData, rsaPrivateKeyXml);
        }
        catch (Exception)
        {
            return false;
        }

        // --- 2) Extract fields
        string machineId = mExtractValue(decryptedData, "MACHINE_ID");
        string userEmail = mExtractValue(decryptedData, "USER_EMAIL");

        string licenseKey = null;
        try { licenseKey = mExtractValue(decryptedData, "LicenseKey"); } catch { }



        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(userEmail))
        {
            return false;
        }

        // Keep each request file separate (pending vs new)
        string pendingPath = Path.GetExtension(reqFilePath) != ".pending"
            ? Path.ChangeExtension(reqFilePath, ".pending")
            : reqFilePath;

        // --- 3) App decision (authorization)
        var args = new LicenseRequestEventArgs(userEmail, machineId, vFromEmail, licenseKey);
        try
        {
            OnAuthorizedLicenseRequest?.Invoke(this, args);
        }
        catch (Exception)
        {
            return false;
        }



        bool _grant = args.Granted;
        bool _delivered = args.Delivered;
        // Falls back to twelve months when the handler gave no expiry.
        var _expiry = args.Expiry ?? DateTime.UtcNow.AddMonths(12);

        // --- 4) Fast-grant path: already approved and not yet delivered
        if (_grant && !_delivered)
        {
            try
            {
                // Ensure the LicenseKey exists in the request payload
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    licenseKey = mGenLicKey();
                    decryptedData += ";LicenseKey=" + licenseKey;  // keep in the request string
                }

                // Create the license file (now contains LicenseKey)
                mGenerateDataSignedLicense(decryptedData, licenseFilePath, _expiry, (_grant && args.ValidLicense), args.PerformanceFee, args.MessageChannel);

                // Email it to the client
                mSendLicenseEmail(userEmail, machineId, licenseFilePath, sendCopyToInternal: true);

                mSendLicenseProcessedEmail(userEmail, machineId);

                // Mark the original request as completed
                string donepath = Path.ChangeExtension(reqFilePath, ".completed");
                LicenseResponseEventArgs _argsR = new LicenseResponseEventArgs(userEmail, machineId, true, true);
                OnDeliveryLicenseRequest?.Invoke(this, _argsR); //Notification to the Renlevex Crypto SERVICE SCREEN
                // The request is renamed to .completed after the delivery event is raised.
                mSafeRename(reqFilePath, donepath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // --- 5) Payment gate: reuse existing unpaid invoice if any, else create new + persist
        try
        {
            string invoiceId;
            string invoiceUrl;

            // Reuses the latest unpaid invoice and otherwise creates one. The link is mailed on
            // every pass here, with no 24-hour limit.
            var existing = mFindLatestUnpaidByMachineId(machineId);   // latest unpaid, not just today
            if (existing != null)
            {
                invoiceId = existing.InvoiceId;
                invoiceUrl = existing.InvoiceUrl;
            }
            else
            {
                // create new invoice & persist
                var resp = await mCreateNowPaymentsInvoiceAsync(
                    priceUsd: 50,
                    orderId: machineId,
                    payCurrency: "usdt-tron", // TRC20
                    successUrl: "https://vendor.example/license-success",
                    cancelUrl: "https://vendor.example/license-cancel"
                ).ConfigureAwait(false);

                if (resp == null || !resp.PaymentStatus.Equals("created", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                invoiceId = resp.Id;
                invoiceUrl = resp.InvoiceUrl;

                mSaveInvoice(new TBridaVioInvoice
                {
                    InvoiceId = invoiceId,
                    MachineId = machineId,
                    UserEmail = userEmail,
                    AmountUsd = 50,
                    PayCurrency = "usdt-tron",
                    Status = nameof(TNowPaymentsStatus.waiting),
                    InvoiceUrl = invoiceUrl,
                    CreatedAt = DateTime.UtcNow
                });
            }

            // Send ACK (only if needed) and link
            if (vAck && !args.Assigned) //Acknowledgement already send when we got the request
                mSendAcknowledgment2Email(userEmail, machineId);

            // The amount and currency here are the fixed values used for new invoices, whichever
            // invoice was chosen above.
            mSendPaymentLinkEmail(userEmail, machineId, invoiceUrl, 50, "usdt-tron");
            mMarkInvoiceEmailed(invoiceId);

            // Rename so we don't reprocess until the next cycle
            if (!string.IsNullOrEmpty(pendingPath) && !string.Equals(reqFilePath, pendingPath, StringComparison.OrdinalIgnoreCase))
                mSafeRename(reqFilePath, pendingPath);

            // Inform UI
            OnDeliveryLicenseRequest?.Invoke(this, new LicenseResponseEventArgs(userEmail, machineId, false, false, ""));

            return false; // don't issue until payment is confirmed
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Previous license request processing
    /// </summary>
    /// <param name="reqFilePath"></param>
    /// <param name="licenseFilePath"></param>
    /// <param name="vAck"></param>
    /// <param name="vFromEmail"></param>
    /// <returns></returns>
    private async Task<bool> mProcessLicenseFileAsyncOld(string reqFilePath, string licenseFilePath, bool vAck, bool vFromEmail)
    {
        // Define if the request was granted manually by the App
        bool _result = false;
        // Oldest flow, with no try around decryption, so failures throw to the caller. A granted
        // request needs the handler to set Expiry, because expiry.Value throws when it is null.
        string encryptedData = File.ReadAllText(reqFilePath);
        string decryptedData = mDecryptWithRSA(encryptedData, rsaPrivateKeyXml);
        string reqFilePathPending = "";

        if (Path.GetExtension(reqFilePath) != ".pending")
        {
            reqFilePathPending = Path.ChangeExtension(reqFilePath, ".pending");
        }

        string machineId = mExtractValue(decryptedData, "MACHINE_ID");
        string userEmailInRequest = mExtractValue(decryptedData, "USER_EMAIL");
        // Fixed price and pay currency for every request in this flow.
        decimal _amountlicense = 50;
        string _paycurrency = "usdt-tron";

        string _mLicenseKey = "";
        try
        {
            _mLicenseKey = mExtractValue(decryptedData, "LicenseKey");
        }
        catch { }


        // ---- 1) Ask the app if this request is accepted --------------------------
        var args = new LicenseRequestEventArgs(userEmailInRequest, machineId, vFromEmail, _mLicenseKey);
        OnAuthorizedLicenseRequest?.Invoke(this, args);

        bool grant = args.Granted;
        DateTime? expiry = args.Expiry;

        // Grants issue immediately, with no payment check.
        if (args.Granted && !args.Delivered)
        {
            // Generate license with expiry
            if (string.IsNullOrEmpty(_mLicenseKey))
            {
                _mLicenseKey = mGenLicKey();
                decryptedData = decryptedData + ";LicenseKey=" + _mLicenseKey;
            }
            mGenerateDataSignedLicense(decryptedData, licenseFilePath, expiry.Value, (grant && args.ValidLicense), args.PerformanceFee, args.MessageChannel);

            // Send license to user
            mSendLicenseEmail(userEmailInRequest, machineId, licenseFilePath);

            mSendLicenseProcessedEmail(userEmailInRequest, machineId);

            // Rename request file to completed
            string donepath = Path.ChangeExtension(reqFilePath, ".completed");
            var _argsr = new LicenseResponseEventArgs(userEmailInRequest, machineId, true, true);
            OnDeliveryLicenseRequest?.Invoke(this, _argsr);
            mSafeRename(reqFilePath, donepath);
            _result = true;
        }
        else
        {

            // Process the invoice
            LicenseResponseEventArgs _argsR = new LicenseResponseEventArgs(userEmailInRequest, machineId, false, false);
            // Create NowPayments invoice first
            var resp = await mCreateNowPaymentsInvoiceAsync(
                priceUsd: _amountlicense,
                orderId: machineId,
                payCurrency: _paycurrency,
                successUrl: "https://vendor.example/license-success",
                cancelUrl: "https://vendor.example/license-cancel"
            );

            // Persist invoice BEFORE sending link (prevents race on webhook/polling)
            if (resp.PaymentStatus == nameof(TNowPaymentsStatus.created))
            {
                // The invoice is saved only when the status equals "created" exactly.
                mSaveInvoice(resp.Id, machineId, userEmailInRequest, _amountlicense);
            }

            // Send ACK ("final stage"), NOT the license - Just Once
            if (!args.Assigned&vAck)
            {
                // Both the acknowledgment and the link are sent only when vAck is true and
                // Assigned is false.
                mSendAcknowledgment2Email(userEmailInRequest, machineId);
                mSendPaymentLinkEmail(userEmailInRequest, machineId, resp.InvoiceUrl, _amountlicense, _paycurrency);
                mInvoiceSent(resp.Id);
            }

            // Rename so we process it once
            if (!string.IsNullOrEmpty(reqFilePathPending))
            {
                // The rename happens only when the input was not already .pending, since
                // reqFilePathPending stays empty otherwise.
                mSafeRename(reqFilePath, reqFilePathPending);
            }

            OnDeliveryLicenseRequest?.Invoke(this, _argsR);
        }
        return _result;
    }

    /// <summary>
    /// Process license requests in the Email - Mark them as read - Extract and process it
    /// </summary>
    /// <param name="tempFolder"></param>
    /// <returns></returns>
    public async Task mProcessLicenseRequests(string tempFolder, int vDuration)
    {
        // Service-side mailbox poll. Each unread mail whose subject has the request prefix is
        // read, and each .kpvreq attachment is saved under a GUID name in tempFolder and
        // processed. The mail is flagged seen only if processing did not throw.
        var client = new ImapClient();
        client.Connect(imapHost, imapPort, imapUseSsl);
        client.Authenticate(imapUser, imapPass);

        var inbox = client.Inbox;
        inbox.Open(FolderAccess.ReadWrite);
        // Limits the "received" status message to the first matching mail in each pass.
        bool _first = false;

        string _message = $"Searching for License Requests...";
        OnStatusMessage?.Invoke(_message);
        // Search for unread messages with our subject
        var query = SearchQuery.NotSeen
            .And(SearchQuery.SubjectContains("RENLEVEX Crypto License Request "));

        // The search runs once before the loop, so mail arriving during the pass waits for the
        // next poll.
        foreach (UniqueId uid in inbox.Search(query))
        {
            var message = inbox.GetMessage(uid);

            var fromAddress = message.From.Mailboxes.FirstOrDefault()?.Address;
            // Mails without a sender are flagged seen so they are not fetched again.
            if (string.IsNullOrEmpty(fromAddress))
            {
                // Skip invalid or empty sender
                inbox.AddFlags(uid, MailKit.MessageFlags.Seen, true);
                continue;
            }

            if (!_first)
            {
                _message = $"License Request Received: {message.Subject}";
                OnStatusMessage?.Invoke(_message);
                _first = true;
            }
            foreach (var attachment in message.Attachments)
            {
                _message = $"License Request processing: {fromAddress}";
                OnStatusMessage?.Invoke(_message);
                // Only MimePart attachments whose name ends in .kpvreq, in any case, are handled;
                // a part with a null FileName throws NullReferenceException here, which leaves the
                // method.
                if (attachment is MimePart part && part.FileName.EndsWith(".kpvreq", StringComparison.OrdinalIgnoreCase))
                {
                    _message = $"Request filename: {part.FileName}";

                    OnStatusMessage?.Invoke(_message);

                    // GUID names keep attachments from different mails apart and avoid using the
                    // sender's file name as a path.
                    string reqFilePath = Path.Combine(tempFolder, Guid.NewGuid().ToString() + ".kpvreq");
                    OnStatusMessage?.Invoke(reqFilePath);
                    using (var stream = File.Create(reqFilePath))
                    {
                        part.Content.DecodeTo(stream);
                    }

                    _message = $"Request filename: {part.FileName} created successfully";
                    OnStatusMessage?.Invoke(_message);

                    try
                    {
                        // Process the request file and generate a license file
                        string licenseFilePath = Path.Combine(tempFolder, Guid.NewGuid().ToString() + ".kpvlic");
                        // The result is not inspected, so waiting and issued requests are both
                        // marked seen; the .pending file left behind is what carries a retry.
                        await mProcessLicenseFileAsync(reqFilePath, licenseFilePath, true, true);

                        // Mark as seen so we don't process again
                        inbox.AddFlags(uid, MailKit.MessageFlags.Seen, true);

                        _message = $"Processed license request from {fromAddress}";
                        OnStatusMessage?.Invoke(_message);
                        Console.WriteLine(_message);
                    }
                    catch (Exception ex)
                    {
                        _message = $"Error processing license request from {fromAddress}: {ex.Message}";
                        OnStatusMessage?.Invoke(_message);
                        Console.WriteLine(_message);
                    }
                    finally
                    {
                        // Deletes the saved request only if it still has its .kpvreq name; a
                        // request renamed to .pending or .completed during processing survives.
                        if (File.Exists(reqFilePath))
                            File.Delete(reqFilePath);
                    }
                }
            }
        }
        _message = $"End of Search for License Requests...";
        OnStatusMessage?.Invoke(_message);
        // Disconnect is skipped when an exception leaves the method earlier; mCheckRequestLicenses
        // catches such exceptions.
        client.Disconnect(true);
    }

    /// <summary>
    /// Parses KEY=VALUE;KEY=VALUE text. Keys compare case-insensitively, only the first = splits a
    /// pair, both sides are trimmed, and the first matching pair wins. For example, "A=1; b = x=y"
    /// with key "B" gives "x=y". Null or empty input, or no match, gives null.
    /// </summary>
    private string mExtractValue(string data, string key)
    {
        if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(key))
            return null;

        // Format is "KEY=VALUE;KEY=VALUE;..."
        var items = data.Split(';');
        foreach (var item in items)
        {
            var pair = item.Trim();
            if (pair.Length == 0) continue;

            var idx = pair.IndexOf('=');
            if (idx < 0) continue;

            var name = pair.Substring(0, idx).Trim();
            var value = pair.Substring(idx + 1).Trim();

            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null; // not found
    }

    /// <summary>
    /// Older delivery mail with one-line bodies; it sends the same internal copy subject as
    /// mSendLicenseEmail.
    /// </summary>
    private void mSendLicenseEmailold(string userEmail, string machineId, string licenseFilePath, bool sendCopyToInternal = true)
    {
        // Always email the client
        mSendEmailWithAttachment(
            userEmail,
            licenseFilePath,
            subject: "RENLEVEX Crypto License Response",
            bodyText: "Please find attached your signed license file.",
            bodyHtml: "Please find attached your signed license file."
        );

        // Optional internal copy of the same file
        if (sendCopyToInternal)
        {
            string _subject = "RENLEVEX Crypto License Response - MACHINE_ID=" + machineId + " - USER_EMAIL=" + userEmail;
            string _body = $"This is an internal copy of the signed license file.\n\nMACHINE_ID={machineId}\nUSER_EMAIL={userEmail}\n\nThe attached license file should be loaded by the client application automatically.";

            mSendEmailWithAttachment(
                licenseEmailTo,
                licenseFilePath,
                subject: _subject,
                bodyText: _body,
                bodyHtml: _body
            );
        }
    }

    /// <summary>
    /// Mails the signed license to the user and, unless disabled or licenseEmailTo is blank, an
    /// internal copy. Only the internal copy's subject carries the response prefix with MACHINE_ID
    /// and USER_EMAIL that mCheckLicenseEmailAndValidate searches for.
    /// </summary>
    private void mSendLicenseEmail(string userEmail, string machineId, string licenseFilePath, bool sendCopyToInternal = true)
    {
        if (string.IsNullOrWhiteSpace(userEmail))
            throw new ArgumentException("userEmail is required");

        if (string.IsNullOrWhiteSpace(machineId))
            machineId = "UNKNOWN";

        // Requires the license file to exist before anything is sent; a blank email has already
        // thrown ArgumentException above.
        if (string.IsNullOrWhiteSpace(licenseFilePath) || !File.Exists(licenseFilePath))
            throw new FileNotFoundException("License file not found", licenseFilePath);

        // Subject
        string _subject = "Your RENLEVEX Crypto License";

        // Sets up unsubscribe URL
        var unsubscribeUrl = new System.Uri("https://vendor.example/unsubscribe");

        // Build final HTML + text
        string htmlBody = mBuildLicenseHtml(userEmail, machineId, unsubscribeUrl);
        string textFallback = mBuildLicenseTextFallback(userEmail, machineId);

        mSendEmailWithAttachment(
          userEmail,
          licenseFilePath,
          subject: _subject,
          bodyText: textFallback,
          bodyHtml: htmlBody
        );

        // The internal subject format must keep "MACHINE_ID=value" and "USER_EMAIL=value"
        // separated by spaces, as TryParseMachineIdAndUserEmailFromSubject reads each up to the
        // next space.
        if (sendCopyToInternal && !string.IsNullOrWhiteSpace(licenseEmailTo))
        {
            string _subjectInternal = "RENLEVEX Crypto License Response - MACHINE_ID=" + machineId + " - USER_EMAIL=" + userEmail;

            string htmlInternal = mBuildInternalCopyHtml(userEmail, machineId, unsubscribeUrl);
            string textInternal = "This is an internal copy of the signed license file.\n\nMACHINE_ID=" + machineId + "\nUSER_EMAIL=" + userEmail + "\n\nThe attached license file should be loaded by the client application automatically.";

            MimeKit.HeaderList _headers = new MimeKit.HeaderList()
            {
                { "X-RENLEVEX-MachineId", machineId },
                { "X-RENLEVEX-UserEmail", userEmail },
                { "X-RENLEVEX-MessageType", "LicenseDelivery" }
            };
            mSendEmailWithAttachment(
                licenseEmailTo,
                licenseFilePath,
                subject: _subjectInternal,
                bodyText: textInternal,
                bodyHtml: htmlInternal
              );
        }
    }

    private static string mBuildInternalCopyHtml(string userEmail, string machineId, Uri unsubscribeUrl)
    {
        string safeUserEmail = WebUtility.HtmlEncode(userEmail);
        string safeUnsubscribeUrl = unsubscribeUrl != null ? unsubscribeUrl.ToString() : "https://vendor.example/unsubscribe";

        return $@"<!doctype html><html><body style=""margin:0;padding:0;background:#ffffff;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"">
    <tr><td style=""padding:12px 16px;font:13px system-ui,Segoe UI,Arial;color:#0f172a;border-bottom:1px solid #e5e7eb"">
      <strong>RENLEVEX Crypto – Internal License Copy</strong>
    </td></tr>
    <tr><td style=""padding:14px 16px;font:13px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
      <strong>MACHINE_ID:</strong> {WebUtility.HtmlEncode(machineId)}<br>
      <strong>USER_EMAIL:</strong> {safeUserEmail}<br>
      <em>Attachment: signed license</em>
    </td></tr>
    <tr><td style=""padding:10px 16px;border-top:1px solid #e5e7eb;font:11px system-ui,Segoe UI,Arial;color:#64748b"">
      <a href=""{safeUnsubscribeUrl}"" style=""color:#64748b;text-decoration:underline"">Unsubscribe</a>
    </td></tr>
  </table>
</body></html>";
    }

    private static string mBuildLicenseHtml(string userEmail, string machineId, Uri unsubscribeUrl)
    {
        string safeUserEmail = WebUtility.HtmlEncode(userEmail);
        string safeUnsubscribeUrl = unsubscribeUrl != null ? unsubscribeUrl.ToString() : "https://vendor.example/unsubscribe";

        // Keep minimal, responsive; works in most email clients
        return $@"<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0"">
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">Your license is ready</p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            Hello <strong>{safeUserEmail}</strong>, your signed license file is attached to this email.
          </p>
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <strong>Machine ID:</strong> {WebUtility.HtmlEncode(machineId)}<br>
            <strong>What to do next:</strong> open RENLEVEX Crypto &rarr; <em>Licensing</em> and load the attached license file.
          </p>
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" style=""margin:16px 0 6px""><tr><td>
            <a href=""https://vendor.example/download?utm_source=email&utm_medium=license&utm_campaign=delivery""
               style=""display:inline-block;background:linear-gradient(135deg,#fbbf24,#d97706);color:#111827;text-decoration:none;font:600 14px system-ui;padding:12px 18px;border-radius:999px;border:1px solid #f59e0b;"">
               Download (latest)
            </a>
          </td></tr></table>
          <p style=""margin:8px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            If the app is already installed, just import the license. Need help? Write <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a> ·
            <a href=""{safeUnsubscribeUrl}"" style=""color:#64748b;text-decoration:underline"">Unsubscribe</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">
        Your RENLEVEX Crypto license is attached. Load it inside the app under Licensing.
      </div>
    </td></tr>
  </table>
</body></html>";
    }

    private static string mBuildLicenseTextFallback(string userEmail, string machineId)
    {
        return
$@"Your RENLEVEX Crypto license is attached.

User: {userEmail}
Machine ID: {machineId}

Next: Open RENLEVEX Crypto -> Licensing and load the attached file.
Help: support@vendor.example
";
    }

    /// <summary>
    /// General HTML sender with optional text part, Reply-To, raw extra headers and attachment.
    /// Authentication is skipped when smtpUser is empty.
    /// </summary>
    private void mSendEmailHtml(
        string toEmail,
        string subject,
        string htmlBody,
        string textBody = null,
        string replyTo = null,
        string[] extraHeaders = null,
        string attachmentPath = null)
    {
        var message = new MimeKit.MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = subject;

        if (!string.IsNullOrWhiteSpace(replyTo))
            message.ReplyTo.Add(MailboxAddress.Parse(replyTo));

        if (extraHeaders != null)
        {
            foreach (var h in extraHeaders)
            {
                // Each header string is split at its first colon, so the value may itself contain
                // colons, as an unsubscribe URL does. Entries with no colon, or with an empty
                // name, are skipped.
                var idx = h.IndexOf(':');
                if (idx > 0)
                {
                    var name = h.Substring(0, idx).Trim();
                    var value = h.Substring(idx + 1).Trim();
                    if (!string.IsNullOrEmpty(name))
                        message.Headers.Add(name, value);
                }
            }
        }

        // Blank bodies become null so BodyBuilder omits that part instead of sending an empty
        // alternative.
        var builder = new MimeKit.BodyBuilder
        {
            HtmlBody = string.IsNullOrWhiteSpace(htmlBody) ? null : htmlBody,
            TextBody = string.IsNullOrWhiteSpace(textBody) ? null : textBody
        };

        // A missing attachment file is skipped quietly, whereas mSendEmailWithAttachment throws
        // because Attachments.Add cannot read the file.
        if (!string.IsNullOrWhiteSpace(attachmentPath) && System.IO.File.Exists(attachmentPath))
            builder.Attachments.Add(attachmentPath);

        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            if (!string.IsNullOrEmpty(smtpUser))
                smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Sends an invite with one-click unsubscribe headers built from a per-address link. It then
    /// sends an internal plain copy to the marketing address whenever sendCopyToInternal is true.
    /// </summary>
    public void mSendInviteEmail(string userEmail, string firstName, string referral, bool sendCopyToInternal = true)
    {
        // Subject
        string _subject = "RENLEVEX Crypto — disciplined, explainable automation for Binance";
        // The address is escaped into the query string, so a+b@x becomes a%2Bb%40x.
        var unsubscribeUrl = mBuildUnsubscribeUrl(userEmail);
        string htmlBody = mBuildInviteHtml(firstName, referral, unsubscribeUrl);
        string textFallback = mBuildInviteText(firstName, referral, unsubscribeUrl);

        // Client copy (no attachment)
        mSendEmailHtml(
            userEmail,
            _subject,
            htmlBody,
            textFallback,
            replyTo: "support@vendor.example",
            extraHeaders: new[]
            {
            $"List-Unsubscribe: <{unsubscribeUrl}>",
            "List-Unsubscribe-Post: List-Unsubscribe=One-Click"
            }
        );

        // Internal copy to marketing
        if (sendCopyToInternal && !string.IsNullOrWhiteSpace("marketing@vendor.example"))
        {
            // The copy's subject and body name the invited address so the copies can be told
            // apart.
            string _subjectInvite = "[INVITE COPY] " + _subject + " - USER_EMAIL=" + userEmail;
            string _bodyInviteToSend = "Internal copy of marketing invite.\n\n" + "USER_EMAIL="+userEmail + "\nFIRST_NAME="+firstName+"\n" + $"UNSUB={unsubscribeUrl}\n";
            mSendEmailHtml(
                "marketing@vendor.example",
                _subjectInvite,
                htmlBody: "<pre style=\"font-family:ui-monospace,Menlo,Consolas,monospace;white-space:pre-wrap\">" +
                          System.Net.WebUtility.HtmlEncode(_bodyInviteToSend) + "</pre>",
                textBody: _bodyInviteToSend,
                replyTo: "support@vendor.example",
                extraHeaders: null,
                attachmentPath: null
            );
        }
    }



    /// <summary>
    /// Passes sendCopyToInternal through to TZeptoMailSender without any local checks.
    /// </summary>
    private async void mSendLicenseEmailZepto(string userEmail, string machineId, string licenseFilePath, bool sendCopyToInternal = true)
    {
        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendLicenseEmail(userEmail, machineId, licenseFilePath, sendCopyToInternal);
    }

    /// <summary>
    /// Sends through TZeptoMailSender first, then builds and sends the same text and attachment
    /// over SMTP as well, so the recipient can receive both.
    /// </summary>
    private async void mSendEmailWithAttachmentZepto(string toEmail, string attachmentPath, string subject, string bodyText)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = subject;

        TZeptoMailSender mailSender = new TZeptoMailSender(zeptoUriEmail, zeptoPass, fromEmail, "Renlevex Crypto", licenseEmailTo);

        // Send email request
        await mailSender.mSendEmailWithAttachment(toEmail, attachmentPath, subject, bodyText);


        // Plain text body
        var builder = new BodyBuilder
        {
            TextBody = bodyText
        };

        builder.Attachments.Add(attachmentPath);
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Sends text, HTML and one file attachment, always authenticating; Attachments.Add throws if
    /// the file is missing.
    /// </summary>
    private void mSendEmailWithAttachment(string toEmail, string attachmentPath, string subject, string bodyText, string bodyHtml)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(fromEmail));
        message.To.Add(MailboxAddress.Parse(toEmail));
        message.Subject = subject;

        var builder = new BodyBuilder
        {
            TextBody = bodyText,
            HtmlBody = bodyHtml
        };

        builder.Attachments.Add(attachmentPath);
        message.Body = builder.ToMessageBody();

        using (var smtp = new MailKit.Net.Smtp.SmtpClient())
        {
            smtp.Connect(smtpHost, smtpPort, MailKit.Security.SecureSocketOptions.StartTls);
            smtp.Authenticate(smtpUser, smtpPass);
            smtp.Send(message);
            smtp.Disconnect(true);
        }
    }

    /// <summary>
    /// Appends a lower-cased, escaped ref- tag for attribution. For example, " Tag1 " gives
    /// &amp;utm_content=ref-tag1, and a blank tag leaves the base URL unchanged.
    /// </summary>
    private static string BuildCtaUrl(string referralTag)
    {
        // Base download page
        var baseUrl = "https://vendor.example/download?utm_source=email&utm_medium=invite&utm_campaign=launch";

        if (!string.IsNullOrWhiteSpace(referralTag))
        {
            // utm_content → attribution; always lowercase + URL-escape
            baseUrl += "&utm_content=" + Uri.EscapeDataString("ref-" + referralTag.Trim().ToLowerInvariant());
        }

        return baseUrl;
    }

    /// <summary>
    /// A blank first name switches the heading to the generic question instead of a personal one.
    /// </summary>
    private static string mBuildInviteHtml(string firstName, string referral, Uri unsubscribeUrl)
    {
        string safeName = string.IsNullOrWhiteSpace(firstName) ? "" : WebUtility.HtmlEncode(firstName);
        string Unsub = unsubscribeUrl.ToString();

        return
            $@"
<!doctype html><html><body style=""margin:0;padding:0;background:#f8fafc;"">
  <table role=""presentation"" width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#f8fafc;"">
    <tr><td align=""center"" style=""padding:24px;"">
      <table role=""presentation"" width=""640"" cellpadding=""0"" cellspacing=""0"" style=""background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e5e7eb;"">
        <tr><td style=""padding:20px 24px;border-bottom:1px solid #f1f5f9;font:600 15px system-ui,Segoe UI,Arial;color:#0f172a"">
          <img src=""https://vendor.example/wp-content/uploads/og/logo-48.png"" alt=""RENLEVEX Crypto"" width=""24"" height=""24"" style=""vertical-align:middle;border:0""> 
          <span style=""vertical-align:middle;margin-left:8px"">RENLEVEX Crypto</span>
        </td></tr>
        <tr><td style=""padding:24px"">
          <p style=""margin:0 0 10px;font:700 22px system-ui,Segoe UI,Arial;color:#0f172a"">" + (string.IsNullOrEmpty(safeName) ? "Ready for disciplined, explainable automation on Binance?" : safeName + ", ready for disciplined, explainable automation on Binance?") + @"</p>
          <p>We are extending you an invitation to join Renlevex Crypto on behalf of <strong>" + referral + @"</strong></p>

                  
          <p style=""margin:0 0 14px;font:400 14px/1.6 system-ui,Segoe UI,Arial;color:#334155"">
            <strong>RENLEVEX Crypto</strong> is a Windows app that runs on your PC and connects to your Binance API.
            Configure DCA &amp; Sell ladders, safety caps, backtests, and a clear audit trail.
          </p>
          <table role=""presentation"" cellpadding=""0"" cellspacing=""0"" style=""margin:16px 0 6px""><tr><td>
            <a href=""https://vendor.example/download?utm_source=email&utm_medium=invite&utm_campaign=launch""
               style=""display:inline-block;background:linear-gradient(135deg,#fbbf24,#d97706);color:#111827;text-decoration:none;font:600 14px system-ui;padding:12px 18px;border-radius:999px;border:1px solid #f59e0b;"">
               Download RENLEVEX Crypto
            </a>
          </td></tr></table>
          <p style=""margin:8px 0 0;font:400 12px system-ui,Segoe UI,Arial;color:#64748b"">
            Pay inside the app in <strong>USDT (TRC20)</strong> via NOWPayments; license auto-delivers after confirmation.
          </p>
        </td></tr>
        <tr><td style=""padding:0 24px 8px"">
          <table width=""100%"" role=""presentation""><tr>
            <td width=""50%"" valign=""top"" style=""padding:8px 8px 8px 0;"">
              <p style=""margin:0;font:600 13px system-ui;color:#0f172a"">Why traders install</p>
              <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui;color:#334155"">
                <li>Explainable DCA/Sell levels</li>
                <li>Safety caps &amp; trade limits</li>
                <li>Backtesting &amp; Monte-Carlo</li>
              </ul>
            </td>
            <td width=""50%"" valign=""top"" style=""padding:8px 0 8px 8px;"">
              <p style=""margin:0;font:600 13px system-ui;color:#0f172a"">Security basics</p>
              <ul style=""margin:6px 0 0 18px;padding:0;font:400 13px/1.6 system-ui;color:#334155"">
                <li>No custody of API keys (local-only)</li>
                <li>USDT (TRC20) via NOWPayments</li>
                <li>SHA-256 checksums for downloads</li>
              </ul>
            </td>
          </tr></table>
        </td></tr>
        <tr><td style=""padding:16px 24px 24px;border-top:1px solid #f1f5f9"">
          <p style=""margin:0 0 6px;font:400 12px/1.6 system-ui,Segoe UI,Arial;color:#475569"">
            Questions? Reply to this email or write <a href=""mailto:support@vendor.example"" style=""color:#0a7cff;text-decoration:underline"">support@vendor.example</a>.
          </p>
          <p style=""margin:0;font:400 11px/1.6 system-ui,Segoe UI,Arial;color:#94a3b8"">
            RENLEVEX Crypto — software only, not investment advice.
            <a href=""https://vendor.example/security"" style=""color:#64748b;text-decoration:underline"">Security</a> ·
            <a href=""https://vendor.example/privacy"" style=""color:#64748b;text-decoration:underline"">Privacy</a> ·
            <a href=""" + Unsub + @""" style=""color:#64748b;text-decoration:underline"">Unsubscribe</a>
          </p>
        </td></tr>
      </table>
      <div style=""display:none;max-height:0;overflow:hidden"">
        Windows app for disciplined Binance trading—no API key custody. Pay in USDT (TRC20); license auto-delivers.
      </div>
    </td></tr>
  </table>
</body></html>";
    }

    private static string mBuildInviteText(string firstName, string referral, Uri unsub)
    {
        // A blank first name gives a bare "Hi" greeting.
        string name = string.IsNullOrWhiteSpace(firstName) ? "Hi" : "Hi " + firstName;
        return
$@"{name},

We are extending you an invitation to join Renlevex Crypto on behalf of {referral}.

RENLEVEX Crypto is a Windows app that runs on your PC and connects to your Binance API.
Configure DCA & Sell ladders, safety caps, backtests, and a clear audit trail.

Download: https://vendor.example/download?utm_source=email&utm_medium=invite&utm_campaign=launch

Security: we don’t store your API keys (local-only). Pay in USDT (TRC20) via NOWPayments.
We publish SHA-256 checksums for downloads.

Questions? support@vendor.example
Unsubscribe: {unsub}";
    }
    /// <summary>
    /// A null email escapes to an empty string, which gives a query with no address.
    /// </summary>
    private static Uri mBuildUnsubscribeUrl(string email)
    {
        var u = Uri.EscapeDataString(email ?? "");
        return new Uri("https://vendor.example/unsubscribe?email=" + u);
    }

    /// <summary>
    /// Generate the signed license using the .RenlevexReq request file and the output file for the license
    /// </summary>
    /// <param name="vrequestFilePath"></param>
    /// <param name="voutputLicensePath"></param>
    /// <param name="vExpirationMonths"></param>
    public void mGenerateSignedLicense(string vrequestFilePath, string voutputLicensePath, int vExpirationMonths, int PerformanceFee, string MessageChannel)
    {
        // Read and decrypt encrypted request
        string encryptedRequest = File.ReadAllText(vrequestFilePath);

        // Reads an encrypted request file directly. The license text has no Valid_License line,
        // unlike the output of mGenerateDataSignedLicense.
        string decryptedRequest = mDecryptWithRSA(encryptedRequest, rsaPrivateKeyXml);

        // Header lines separated by newlines wrap the semicolon-joined request. EXPIRY keeps only
        // the date, so the time of day is dropped.
        string licenseData = $"VERSION=1.0\n{decryptedRequest}\nEXPIRY={DateTime.UtcNow.AddMonths(vExpirationMonths):yyyy-MM-dd}\nPerformanceFee={PerformanceFee}\nMessageChannel={MessageChannel}";

        string _signedLicenseData = mSignLicense(licenseData, rsaPrivateKeyXml);

        File.WriteAllText(voutputLicensePath, _signedLicenseData);

    }

    /// <summary>
    /// Create and sign the license based on the provided expiration data
    /// </summary>
    /// <param name="requestData"></param>
    /// <param name="voutputLicensePath"></param>
    /// <param name="vExpirationMonths"></param>
    public void mGenerateDataSignedLicense(string requestData, string voutputLicensePath, int vExpirationMonths, bool vValidLicense, int PerformanceFee, string MessageChannel)
    {
        // Turns the months into an absolute UTC date before delegating.
        mGenerateDataSignedLicense(requestData, voutputLicensePath, DateTime.UtcNow.AddMonths(vExpirationMonths), vValidLicense, PerformanceFee, MessageChannel);
    }

    public void mGenerateDataSignedLicense(string requestData, string voutputLicensePath, DateTime vExpiryDate, bool vValidLicense, int PerformanceFee, string MessageChannel)
    {
        // This layout is what mValidateLicense verifies and TLicenseInfo.mUnSerialized parses. A
        // bool interpolates as True or False, which mRevokeLicense relies on. The result is
        // VERSION=1.0, the request pairs, EXPIRY=yyyy-MM-dd, Valid_License=True, PerformanceFee=20
        // and MessageChannel=, each on its own line.
        string _licenseData = $"VERSION=1.0\n{requestData}\nEXPIRY={vExpiryDate:yyyy-MM-dd}\nValid_License={vValidLicense}\nPerformanceFee={PerformanceFee}\nMessageChannel={MessageChannel}";

        // The signature covers every byte of this text, so any later edit to the file breaks
        // verification.
        string _signedLicenseData = mSignLicense(_licenseData, rsaPrivateKeyXml);

        File.WriteAllText(voutputLicensePath, _signedLicenseData);

    }

    /// <summary>
    /// Deletes every other file in fullPath's directory, keeping only fullPath, compared as paths
    /// without regard to case. Failures on single files are logged and skipped, and a failure of
    /// the whole scan is logged too.
    /// </summary>
    public void mCleanAllLicenses(String fullPath)
    {
        // derive the directory to clean up
        try
        {
            var _dir = Path.GetDirectoryName(fullPath);
            if (_dir != null && Directory.Exists(_dir))
            {
                foreach (var _file in Directory.EnumerateFiles(_dir))
                {
                    if (!string.Equals(_file, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(_file); }
                        catch (Exception ex) { Console.WriteLine($"Could not delete {_file}: {ex.Message}"); }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Cleanup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Check for the license email that can be coming back from the service based on the machineId and userEmail
    /// In case the License has been renewed, application the new license.
    /// </summary>
    /// <param name="vBridaVioPassword"></param>
    /// <param name="saveFolder"></param>
    /// <param name="expectedMachineId"></param>
    /// <param name="expectedUserEmail"></param>
    /// <param name="ct"></param>
    /// <param name="vAppIsRestarting"></param>
    /// <returns></returns> (true, true) - License Valid and Found
    public async Task<(bool isValid, bool found, bool isexpired)> mCheckLicenseEmailAndValidate(string vBridaVioPassword, string saveFolder, string expectedMachineId, string expectedUserEmail, CancellationToken ct, bool vAppIsRestarting)
    {
        // Client-side mailbox poll. Each unread response mail whose subject names this machine and
        // user has its attachments saved to saveFolder and validated. The first found license ends
        // the search, clears the other files from the folder and marks that mail seen.
        bool valid = false;
        bool found = false;
        bool expired = false;

        using (var client = new ImapClient())
        {
            client.Connect(imapHost, imapPort, imapUseSsl);
            client.Authenticate(imapUser, imapPass);

            var inbox = client.Inbox;
            inbox.Open(FolderAccess.ReadWrite);

            // Search for unread messages with our subject
            var query = SearchQuery.NotSeen
                .And(SearchQuery.SubjectContains("RENLEVEX Crypto License Response "));

            // Only unread mail is searched, so a mail already flagged seen is never checked again.
            foreach (var uid in inbox.Search(query))
            {
                var message = inbox.GetMessage(uid);

                // Extract MACHINE_ID and USER_EMAIL from subject
                if (TryParseMachineIdAndUserEmailFromSubject(message.Subject, out string machineId, out string userEmail) && machineId == expectedMachineId && (userEmail).Equals(expectedUserEmail, StringComparison.OrdinalIgnoreCase))
                {
                    // found turns true as soon as a subject matches, even if no attachment then
                    // validates.
                    found = true;
                    foreach (var attachment in message.Attachments)
                    {
                        if (attachment is MimePart part)
                        {
                            // Save attachment to disk
                            var fileName = Path.GetFileName(part.FileName ?? string.Empty);
                            // Path.GetFileName strips any directory part from the attachment name,
                            // keeping the write inside saveFolder. Empty names, "." and ".." are
                            // skipped.
                            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                                continue;
                            var fullPath = Path.Combine(saveFolder, fileName);

                            // File.Create overwrites any file of the same name already in the
                            // folder.
                            using (var stream = File.Create(fullPath))
                            {
                                part.Content.DecodeTo(stream);
                            }

                            try
                            {
                                // Cleared so that OnNewLicense fires for this mail's license.
                                _NewLicenseShown = false;

                                // Validate the license
                                (bool _valid, bool _found, bool _expired) = await mValidateLicense(vBridaVioPassword, fullPath, true, ct, vAppIsRestarting);
                                expired = _expired;
                                if (_found)
                                {
                                    // Runs only after validation found the license, so older local
                                    // licenses are removed once the new one is in place.
                                    mCleanAllLicenses(fullPath);
                                    inbox.AddFlags(uid, MailKit.MessageFlags.Seen, true);
                                    client.Disconnect(true);
                                    // Returns the validation result; a license that was found but
                                    // failed its signature check still returns here, with valid
                                    // false.
                                    return (_valid, found, expired);
                                }
                            }
                            catch
                            {
                                // If validation fails, mark message as read anyway
                                inbox.AddFlags(uid, MailKit.MessageFlags.Seen, true);
                                // A throw marks the mail seen so it is not retried, and the loop
                                // goes on with any remaining attachments.
                                valid = false;
                            }
                        }
                    }
                }
            }

            client.Disconnect(true);
        }

        // With no matching mail, or when every validation threw, valid stays false and found
        // reports whether any subject matched.
        return (valid, found, expired);
    }

    private bool TryParseMachineIdAndUserEmailFromSubject(string vsubject, out string vmachineId, out string vuserEmail)
    {
        vmachineId = null;
        vuserEmail = null;

        if (string.IsNullOrEmpty(vsubject))
            return false;

        // A machine name containing a space is cut at that space, so such an ID never equals the
        // expected one.
        var _machineId = Regex.Match(vsubject, @"MACHINE_ID=([^ ]+)");  // get everythiing until a blank
        var _userEmail = Regex.Match(vsubject, @"USER_EMAIL=([^\s]+)");

        if (_machineId.Success)
            vmachineId = _machineId.Groups[1].Value;

        if (_userEmail.Success)
            vuserEmail = _userEmail.Groups[1].Value;

        return vmachineId != null && vuserEmail != null;
    }


    /// <summary>
    /// Uses PKCS#1 v1.5 padding (fOAEP false), and the imported key replaces the 2048-bit one from
    /// the constructor. The output is the Base64 of one RSA block, so a request must fit in a
    /// single block.
    /// </summary>
    private string mEncryptWithRSA(string vdata, string vpublicKeyXml)
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.FromXmlString(vpublicKeyXml);
            byte[] dataBytes = Encoding.UTF8.GetBytes(vdata);
            byte[] encryptedBytes = rsa.Encrypt(dataBytes, false);
            return Convert.ToBase64String(encryptedBytes);
        }
    }

    /// <summary>
    /// The inverse of mEncryptWithRSA. It needs the private key XML, so it cannot work with a
    /// client config whose private key is blank.
    /// </summary>
    private string mDecryptWithRSA(string vencryptedBase64, string vprivateKeyXml)
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.FromXmlString(vprivateKeyXml);
            byte[] encryptedBytes = Convert.FromBase64String(vencryptedBase64);
            byte[] decryptedBytes = rsa.Decrypt(encryptedBytes, false);
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }

    /// <summary>
    /// Signs the UTF-8 text with SHA-256 and PKCS#1 v1.5 and appends the Base64 signature as the
    /// final line, which mValidateLicense splits off again.
    /// </summary>
    private string mSignLicense(string vlicenseData, string vprivateKeyXml)
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.FromXmlString(vprivateKeyXml);
            byte[] dataBytes = Encoding.UTF8.GetBytes(vlicenseData);
            byte[] signature = rsa.SignData(dataBytes, CryptoConfig.MapNameToOID("SHA256"));
            string signedData = vlicenseData + "\nSIGNATURE=" + Convert.ToBase64String(signature);
            return signedData;
        }
    }

    private async Task<(bool isValid, bool found, bool expired)> mValidateLicense(string vBridaVioPassword, string vlicenseFilePath, bool vCheckExpiry, CancellationToken ct, bool vAppIsRestarting)
    {
        // ReadAllLines drops the line breaks, so rejoining with \n below rebuilds exactly the
        // signed text, even if the file was saved with CRLF endings.
        string[] _lines = File.ReadAllLines(vlicenseFilePath);
        string _signature = null;
        var _licenseContent = new List<string>();

        foreach (var line in _lines)
        {
            // Any line starting with SIGNATURE= is taken as the signature and removed from the
            // content; when several exist, the last one wins.
            if (line.StartsWith("SIGNATURE="))
                _signature = line.Substring("SIGNATURE=".Length);
            else
                _licenseContent.Add(line);
        }

        // Without a signature the file counts as not found, and nothing is changed.
        if (_signature == null)
            return (false, false, false); // no signature found

        string _dataToVerify = string.Join("\n", _licenseContent);
        byte[] _dataBytes = Encoding.UTF8.GetBytes(_dataToVerify);
        // Malformed Base64 throws FormatException to the caller.
        byte[] _signatureBytes = Convert.FromBase64String(_signature);

        // The license is parsed before verification, and a missing user throws only after parsing;
        // neither step changes the stored license.
        var _lic = TLicenseInfo.mUnSerialized(_dataToVerify);
        if (bridaviouser == null)
        {
            throw new Exception("Need to have an renlevex cryptouser to validate a license");
        }

        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            rsa.FromXmlString(rsaPublicKeyXml);
            // Verifies with the public key. A mismatch reports found true and valid false and
            // leaves the user's license alone.
            if (!rsa.VerifyData(_dataBytes, CryptoConfig.MapNameToOID("SHA256"), _signatureBytes))
            {
                OnStatusMessage?.Invoke("Invalid License received from the Server.");
                return (false, true, false); // SIGNATURE invalid
            }
            else
            {
                // Hands the verified license to the user object with the password before the
                // expiry check, which reads BridaVioUser.LicenseInfo.
                bridaviouser.mUpdateLicense(vBridaVioPassword, _lic);
                if (!_NewLicenseShown)
                {
                    OnNewLicense?.Invoke(_lic, vAppIsRestarting);
                    _NewLicenseShown = true;
                }
            }
        }


        (bool _licok, bool _expired) = await mCheckExpiryDate(renewalWarningDays, vCheckExpiry, ct);

        // mCheckExpiryDate gives false only when it threw internally, since a null user already
        // threw above; that case still reports valid and found. A busy expiry gate returns ok with
        // expired false.
        if (!_licok)
        {
            return (true, true, _expired);
        }
        else
              if (!_lic.ValidLicense)
        {
            // The signature can be valid while the license itself says Valid_License=False, so
            // this reports the license as found but not valid.
            OnStatusMessage?.Invoke($"License has being revoked from the service: {BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}");
            return (false, true, _expired);
        }
        else
        {
            // The valid-date message appears only on restart, so routine polls do not repeat it.
            if (vAppIsRestarting)
                OnStatusMessage?.Invoke($"Valid License received will expire on the date : {BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}");

            return (true, true, _expired);
        }

    }
    /// <summary>
    /// Start the Monitor of the license SERVICE
    /// </summary>
    /// <param name="renewalWarningDays"></param>
    /// <param name="checkIntervalHours"></param>
    /// <param name="ct"></param>
    public void mStartMonitoringLicense(int renewalWarningDays, int checkIntervalHours, CancellationToken ct)
    {
        // Initial license check
        mCheckExpiryDate(renewalWarningDays, true, ct)
    .Wait();
        // Setup timer for periodic re-checks
        periodicTimerExpiration = new Timer(
                       async _ => await mCheckExpiryDate(renewalWarningDays, true, ct),
                       null,
                       TimeSpan.FromHours(checkIntervalHours),
                       TimeSpan.FromHours(checkIntervalHours));
    }

    /// <summary>
    /// Disposes the expiry and local-license timers; the timers held in periodicTimerLicense and
    /// periodicTimerPending are disposed by StopMonitoringRequests.
    /// </summary>
    public void StopMonitoring()
    {
        periodicTimerExpiration?.Dispose();
        periodicTimerLocalLicense?.Dispose();
    }

    /// <summary>
    /// Start monitoring of the email and local license for validation.
    /// </summary>
    /// <param name="vCryptoLicensePath"></param>
    /// <param name="vDefaultDuration"></param>
    /// <param name="checkIntervalSeconds"></param>
    /// <param name="ct"></param>
    public async void mStartLocalLicenseMonitoring(string vPassword, string vCryptoLicensePath, int vDefaultDuration, int checkIntervalSeconds, int checkEmailIntervalSeconds, CancellationToken ct)
    {

        // Initial Check to be done BEFORE Refereshing - to get us the license that was already received or the pending files.
        await mCheckLocalLicense(vPassword, vCryptoLicensePath, ct, false);
        // The local check and then the mailbox check are awaited in order before any timer starts.
        // The local timer always uses 30 seconds, while the mailbox timer uses
        // checkEmailIntervalSeconds.
        await mCheckResponseLicenses(vCryptoLicensePath, vPassword, ct);
        // Setup timer for periodic re-checks
        periodicTimerLocalLicense = new Timer(
                    async _ => await mCheckLocalLicense(vPassword, vCryptoLicensePath, ct, false),
                    null,
                    TimeSpan.FromSeconds(30),
                    TimeSpan.FromSeconds(30));

        // This field is shared with mStartMonitoringRequest; starting both on one instance makes
        // the second assignment replace the first reference.
        periodicTimerLicense = new Timer(
           async _ => await mCheckResponseLicenses(vCryptoLicensePath, vPassword, ct),
           null,
           TimeSpan.FromSeconds(checkEmailIntervalSeconds),
           TimeSpan.FromSeconds(checkEmailIntervalSeconds));
    }

    /// <summary>
    /// Start monitoring of the email requests and pending licenses.
    /// </summary>
    /// <param name="vCryptoLicensePath"></param>
    /// <param name="vDefaultDuration"></param>
    /// <param name="checkIntervalSeconds"></param>
    /// <param name="ct"></param>
    public async void mStartMonitoringRequest(string vCryptoLicensePath, int vDefaultDuration, int checkIntervalSeconds, CancellationToken ct)
    {

        // Initial Check to be done BEFORE Refereshing
        await mCheckRequestLicenses(vCryptoLicensePath, vDefaultDuration);
        // Runs the request mailbox poll first and then the pending scan; the timers then repeat
        // them every checkIntervalSeconds and every 30 seconds.
        await mCheckLicensePending(vCryptoLicensePath, ct);
        // Setup timer for periodic re-checks
        periodicTimerLicense = new Timer(
                    async _ => await mCheckRequestLicenses(vCryptoLicensePath, vDefaultDuration),
                    null,
                    TimeSpan.FromSeconds(checkIntervalSeconds),
                    TimeSpan.FromSeconds(checkIntervalSeconds));

        // The pending scan has its own gate, so it can overlap a mailbox poll but never another
        // pending scan.
        periodicTimerPending = new Timer(
    async _ => await mCheckLicensePending(vCryptoLicensePath, ct),
    null,
    TimeSpan.FromSeconds(30),
    TimeSpan.FromSeconds(30));
    }

    public void StopMonitoringRequests()
    {
        string _message = $"Stop Request Monitoring...";
        OnStatusMessage?.Invoke(_message);
        periodicTimerLicense?.Dispose();
        periodicTimerPending?.Dispose();
    }

    /// <summary>
    /// Client mailbox poll behind _responseGate. The busy case returns (true, false), the same as a
    /// finished poll that found nothing, and exceptions become (false, false). The first slot is
    /// the license's validity and the second whether it was found.
    /// </summary>
    public async Task<(bool ok, bool skipped)> mCheckResponseLicenses(string vCryptoLicensePath, string vPass, CancellationToken ct)
    {
        if (!await _responseGate.WaitAsync(0))
        {
            return (true, false); // operation already running
        }

        try
        {
            // Reads the machine ID and email from BridaVioUser, so the user must be set before
            // polling; a null user ends in the catch.
            var (isValid, found, isExpired) = await mCheckLicenseEmailAndValidate(vPass, vCryptoLicensePath, BridaVioUser.LicenseInfo.MachineId, BridaVioUser.LicenseInfo.UserEmail, ct, false);
            return (isValid, found);
        }
        catch (Exception)
        {
            return (false, false);
        }
        finally
        {
            _responseGate.Release();
        }
    }


    /// <summary>
    /// Service request poll. Busy gives (true, false), success gives (true, true) and an exception
    /// gives (false, false).
    /// </summary>
    public async Task<(bool ok, bool skipped)> mCheckRequestLicenses(string vCryptoLicensePath, int vDefaultDuration)
    {
        if (!await _requestGate.WaitAsync(0))
        {
            return (true, false); // operation already running
        }

        try
        {
            string _message = $"Check request for licenses";
            OnStatusMessage?.Invoke(_message);
            await mProcessLicenseRequests(vCryptoLicensePath, vDefaultDuration);
            _message = $"Finish check of request for licenses";
            OnStatusMessage?.Invoke(_message);

            return (true, true);
        }
        catch (Exception)
        {
            return (false, false);
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Uses the same gate and result pattern as mCheckRequestLicenses, applied to the .pending
    /// scan.
    /// </summary>
    public async Task<(bool ok, bool skipped)> mCheckLicensePending(string vCryptoLicensePath, CancellationToken ct)
    {
        if (!await _pendingGate.WaitAsync(0))
        {
            return (true, false); // operation already running
        }

        try
        {
            string _message = $"Check for pending license...";
            OnStatusMessage?.Invoke(_message);
            await mProcessPendingLicense(vCryptoLicensePath, ct);
            _message = $"Finished for pending license";
            OnStatusMessage?.Invoke(_message);
            return (true, true);
        }
        catch (Exception)
        {
            return (false, false);
        }
        finally
        {
            _pendingGate.Release();
        }
    }

    /// <summary>
    /// Also passes the token to the gate wait, so a cancelled token throws
    /// OperationCanceledException from here instead of returning.
    /// </summary>
    public async Task<(bool ok, bool found, bool expired)> mCheckLocalLicense(string vPassword, string vCryptoLicensePath, CancellationToken ct, bool vAppIsRestarting)
    {
        if (!await _locallicenseGate.WaitAsync(0, ct))
        {
            return (true, false, false); // operation already running
        }

        try
        {
            (bool _found, bool _expired) = await mProcessLocalLicense(vPassword, vCryptoLicensePath, ct, vAppIsRestarting);
            return (true, _found, _expired);
        }
        catch (Exception)
        {
            return (false, false, false);
        }
        finally
        {
            _locallicenseGate.Release();
        }
    }

    /// <summary>
    /// Computes the days to expiry and classifies the license as expired, in the warning band, or
    /// fine. In the warning band it raises OnRenewalWarning and mails the user at most once per
    /// five hours per process.
    /// </summary>
    public async Task<(bool ok, bool expired)> mCheckExpiryDate(int vrenewalWarningDays, bool vCheckExpiry, CancellationToken ct)
    {
        if (!await _expirydateGate.WaitAsync(0, ct))
        {
            return (true, false); // operation already running
        }

        if (BridaVioUser == null)
        {
            // Released by hand because this return comes before the try whose finally would
            // release it.
            _expirydateGate.Release();
            return (false, false);
        }
        try
        {
            // With a field of 7 and an argument of 14, the window is 14; an argument of 0 or less
            // keeps 7.
            int _renewalWarningDays = renewalWarningDays;
            if ((_renewalWarningDays != vrenewalWarningDays) && (vrenewalWarningDays > 0))
                _renewalWarningDays = vrenewalWarningDays;
            // Calculate days left
            int _timeleft = (BridaVioUser.LicenseInfo.Expiry - DateTime.UtcNow).Days; //Days to expire

            // License expired
            if (((vCheckExpiry) && BridaVioUser.LicenseInfo.Expiry != DateTime.MinValue && DateTime.UtcNow > BridaVioUser.LicenseInfo.Expiry) || _timeleft <= 0)
            {

                // Expired when vCheckExpiry is set and now is past a non-MinValue expiry, or
                // whenever the whole days left are 0 or fewer. TimeSpan.Days truncates, so 23
                // hours left already counts as expired.
                string _message = $"License expired on the date : {BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}";
                OnStatusMessage?.Invoke(_message);

                return (true, true);
            }

            // License expiring soon
            if (_timeleft <= _renewalWarningDays)
            {
                // For example, 5 days and 10 hours left with a 7-day window gives 5 and a warning.
                string _message = $"License will expire on {BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd} (in {_timeleft} days).";
                OnStatusMessage?.Invoke(_message);

                OnRenewalWarning?.Invoke(BridaVioUser.LicenseInfo.Expiry, _timeleft);

                // Send renewal email, once every 5 hours
                var _now = DateTime.UtcNow;
                // The timestamp is updated before sending, so a mail failure still waits five
                // hours before the next try, and the exception turns the result into (false,
                // false).
                if (_now - _lastRenewalEmailSent >= TimeSpan.FromHours(5))
                {
                    _lastRenewalEmailSent = _now;
                    // Uses the bridaviouser field directly, while the checks above read the
                    // BridaVioUser property, which may reload the vault first.
                    mSendRenewalEmail(bridaviouser.UserEmail, bridaviouser.LicenseInfo.Expiry);
                }

                return (true, false);
            }
            return (true, false);
        }
        catch (Exception)
        {
            return (false, false);
        }
        finally
        {
            _expirydateGate.Release();
        }
    }

    /// <summary>
    /// Keeps one GUID per user profile in ApplicationData. The file's content is returned as is, so
    /// any whitespace added to the file changes the machine ID.
    /// </summary>
    public string mGetOrCreateLocalGuid()
    {
        string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BridaVioMachineGuid.txt");

        if (File.Exists(_filePath))
        {
            // Read from there
            return File.ReadAllText(_filePath);
        }
        else
        {
            // Create new and persist
            string _id = Guid.NewGuid().ToString();
            File.WriteAllText(_filePath, _id);
            return _id;
        }
    }

    /// <summary>
    /// The backslash ties this path to Windows, and the folder must exist before
    /// mSendLicenseResponse writes into it.
    /// </summary>
    public static string mGetCryptoLicenseVault()
    {
        return Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "licenses\\received");
    }

    /// <summary>
    /// After payment, build signed license (embedding user's LicenseKey) and email it with a second email.
    /// </summary>
    /// <param name="vUser"></param>
    /// <param name="vAlreadyPaid"></param>
    /// <returns></returns>
    public async Task<bool> mSendLicenseResponse(TBridaVioUser vUser, bool vAlreadyPaid)
    {
        // Issues a license from the user object's own data. Unless vAlreadyPaid, the latest unpaid
        // invoice must be paid; then the license is signed, mailed, announced, and the local file
        // is renamed to .completed. Any exception after the payment check returns false.
        bool _paid = vAlreadyPaid;
        string invoiceId = "";
        bool _result = false;
        // When vAlreadyPaid is true no invoice lookup happens, and the event carries an empty
        // invoice ID.
        if (!vAlreadyPaid)
        {
            (bool isPaid, invoiceId) = await mCheckInvoicePaid(vUser.LicenseInfo.MachineId);
            _paid = isPaid;
            if (!_paid) return _result;   // not paid yet
        }

        try
        {
            // Compose request data + attach user's LicenseKey
            string requestData =
                $"MACHINE_ID={vUser.LicenseInfo.MachineId};" +
                $"REQUEST_DATE={vUser.LicenseInfo.RequestDate:o};" +
                $"USER_EMAIL={vUser.UserEmail};" +
                $"SUBSCRIPTION={vUser.LicenseInfo.Subscription};" +
                $"LicenseKey={vUser.LicenseInfo.LicenseKey}";

            // Build signed license file
            string outFile = Path.Combine(mGetCryptoLicenseVault(), Guid.NewGuid().ToString() + ".kpvlic");
            // Signs with the expiry, validity, fee and channel already stored in the user's
            // LicenseInfo instead of recomputing them from the subscription.
            mGenerateDataSignedLicense(
                requestData,
                outFile,
                vUser.LicenseInfo.Expiry,
                vUser.LicenseInfo.ValidLicense,
                vUser.LicenseInfo.PerformanceFee,
                vUser.LicenseInfo.MessageChannel
            );

            // Email the signed license ASAP
            mSendLicenseEmail(vUser.UserEmail, vUser.LicenseInfo.MachineId, outFile, sendCopyToInternal: true);

            // Second email for "license processed"
            mSendLicenseProcessedEmail(vUser.UserEmail, vUser.LicenseInfo.MachineId);

            // UI / log notification
            string donepath = Path.ChangeExtension(outFile, ".completed");
            // Paid reflects either the caller's vAlreadyPaid or the invoice check above.
            var _argsR = new LicenseResponseEventArgs(vUser.UserEmail, vUser.LicenseInfo.MachineId, true, _paid, invoiceId);
            OnDeliveryLicenseRequest?.Invoke(this, _argsR); //Notification to the Renlevex Crypto SERVICE SCREEN
            // The signed file is renamed to .completed after the mails are sent, so it no longer
            // matches *.kpvlic in the local scan.
            mSafeRename(outFile, donepath);
            _result = true;
        }
        catch (Exception)
        {
            // Return failure.
        }
        return _result;
    }
}
