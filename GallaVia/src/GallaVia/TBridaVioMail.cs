/*
 * Sends a licence e-mail that carries both a plain-text and an HTML body over an SSL SMTP
 * connection with credentials. It makes up to three attempts, two seconds apart, and returns true
 * only when a send finishes without throwing. Each attempt builds a new message and client inside
 * using blocks, so both are disposed even when the send fails. Progress and failures are written
 * to the console.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading;



namespace GallaVia
{
    public class TBridaVioMail
    {


        /// <summary>
        /// Blocks the calling thread for the whole call, including the sleeps between attempts, so
        /// three failures take at least four seconds plus network time. Every exception is caught
        /// and retried, including a malformed recipient address as well as a network error.
        /// </summary>
        public static bool mSendLicense(string toEmail, string subject, string htmlBody, string plainBody)
        {
            string from = "license@botmail.example";
            string password = "YOUR_SMTP_PASSWORD"; // Use Zoho app-specific password if 2FA is enabled
            string smtpHost = "smtp.zoho.com";
            int smtpPort = 587;

            int maxRetries = 3;
            int retryDelayMs = 2000;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using (MailMessage mail = new MailMessage())
                    {
                        mail.From = new MailAddress(from);
                        mail.To.Add(toEmail);
                        mail.Subject = subject;

                        // Create plain text alternate
                        AlternateView plainView = AlternateView.CreateAlternateViewFromString(plainBody, null, "text/plain");

                        // Create HTML alternate
                        AlternateView htmlView = AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html");

                        // Plain is added before HTML because, under multipart/alternative, clients
                        // prefer the last alternative they can show, so readers that can render
                        // HTML get the HTML body.
                        mail.AlternateViews.Add(plainView);
                        mail.AlternateViews.Add(htmlView);

                        using (SmtpClient smtp = new SmtpClient(smtpHost, smtpPort))
                        {
                            smtp.EnableSsl = true;
                            smtp.Credentials = new NetworkCredential(from, password);
                            smtp.Send(mail);
                        }
                    }

                    Console.WriteLine("✅ Email sent successfully.");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"❌ Attempt {attempt} failed: {ex.Message}");

                    // On the final attempt the method returns false at once instead of sleeping
                    // first.
                    if (attempt < maxRetries)
                    {
                        Console.WriteLine("🔄 Retrying...");
                        Thread.Sleep(retryDelayMs);
                    }
                    else
                    {
                        Console.WriteLine("⛔ Giving up after multiple attempts.");
                        return false;
                    }
                }
            }

            return false;
        }

    }

}
