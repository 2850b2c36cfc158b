using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Sends the licence mails through an HTTP mail API instead of SMTP: each mail is one JSON POST
/// (from, to, subject, text body, optional base64 attachment) to the configured Zepto URI, with the
/// Zepto key in the Authorization header. Unused while the client config leaves the Zepto fields empty.
/// </summary>
public class TZeptoMailSender
{
    private readonly string uriEmail;
    private readonly string pass;
    private readonly string fromEmail;
    private readonly string fromName;
    private readonly string internalTo;

    public TZeptoMailSender(string vuriEmail, string vpass, string vfromEmail, string vfromName, string vinternalTo)
    {
        uriEmail = vuriEmail;
        pass = vpass;
        fromEmail = vfromEmail;
        fromName = vfromName;
        internalTo = vinternalTo;
    }

    private async Task mSendAsync(string vto, string vsubject, string vtext, string vattachmentPath = null)
    {
        var lmail = new Dictionary<string, object>
        {
            ["from"] = new { address = fromEmail, name = fromName },
            ["to"] = new[] { new { email_address = new { address = vto } } },
            ["subject"] = vsubject,
            ["textbody"] = vtext
        };
        if (!string.IsNullOrWhiteSpace(vattachmentPath) && File.Exists(vattachmentPath))
            lmail["attachments"] = new[] { new { name = Path.GetFileName(vattachmentPath), mime_type = "application/octet-stream", content = Convert.ToBase64String(File.ReadAllBytes(vattachmentPath)) } };

        using var lhttp = new HttpClient();
        using var lrequest = new HttpRequestMessage(HttpMethod.Post, uriEmail);
        lrequest.Headers.TryAddWithoutValidation("Authorization", pass);
        lrequest.Content = new StringContent(JsonSerializer.Serialize(lmail), Encoding.UTF8, "application/json");
        using var lresponse = await lhttp.SendAsync(lrequest);
        lresponse.EnsureSuccessStatusCode();
    }

    public Task mSendAcknowledgmentEmail(string vuserEmail, string vmachineId)
    {
        return mSendAsync(vuserEmail, "Your license request was received",
            $"We received your license request for MACHINE_ID={vmachineId}. You will get an e-mail when it is processed.");
    }

    public Task mSendAcknowledgment2Email(string vuserEmail, string vmachineId)
    {
        return mSendAsync(vuserEmail, "Your license request is in the final stage",
            $"Your license request for MACHINE_ID={vmachineId} is in the final stage.");
    }

    public Task SendSmokeTestAsync(string vuserEmail)
    {
        return mSendAsync(vuserEmail, "RENLEVEX Crypto mail test", "This is a test message.");
    }

    public Task mSendLincenseRequest(string vuserEmail, string vmachineId, string vlicenseEmailTo, string vrequestFilePath)
    {
        return mSendAsync(vlicenseEmailTo, "RENLEVEX Crypto License Request - MACHINE_ID=" + vmachineId + " - USER_EMAIL=" + vuserEmail,
            $"MACHINE_ID: {vmachineId}\r\nUSER_EMAIL: {vuserEmail}", vrequestFilePath);
    }

    public Task mSendRenewalEmail(string vuserEmail, DateTime vexpirationDate)
    {
        return mSendAsync(vuserEmail, "RENLEVEX Crypto License Renewal Reminder",
            $"Your license will expire on {vexpirationDate:yyyy-MM-dd}.");
    }

    public Task mSendLicenseProcessedEmail(string vuserEmail, string vmachineId)
    {
        return mSendAsync(vuserEmail, "Your License Has Been Processed and Sent",
            $"The license for MACHINE_ID={vmachineId} has been processed and sent.");
    }

    public async Task mSendLicenseEmail(string vuserEmail, string vmachineId, string vlicenseFilePath, bool vsendCopyToInternal)
    {
        await mSendAsync(vuserEmail, "Your RENLEVEX Crypto License", "Your signed license file is attached.", vlicenseFilePath);
        if (vsendCopyToInternal && !string.IsNullOrWhiteSpace(internalTo))
            await mSendAsync(internalTo, "RENLEVEX Crypto License Response - MACHINE_ID=" + vmachineId + " - USER_EMAIL=" + vuserEmail,
                "This is an internal copy of the signed license file.", vlicenseFilePath);
    }

    public Task mSendEmailWithAttachment(string vtoEmail, string vattachmentPath, string vsubject, string vbodyText)
    {
        return mSendAsync(vtoEmail, vsubject, vbodyText, vattachmentPath);
    }
}
