/*
 * Asks the update server for the latest release. The server's address is the UpdateServerUrl
 * setting; it serves latest.json, {"version":"v0.40","url":"<zip address>","releasedOn":"2026-01-31"},
 * where a relative url is taken from the server's address. CheckAsync returns whether that version
 * is newer than the local one, the version, the package address and the release date; a server that
 * cannot be reached or read counts as no update (the failure is logged).
 */
using MeldaNo.Logger;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace GallaVia
{
    public static class TRenlevexUpdateChecker
    {
        public static async Task<(bool, string, string, DateTime?)> CheckAsync(string vLocalVersion)
        {
            try
            {
                var lBase = new Uri(Properties.Settings.Default.UpdateServerUrl);
                using (var lHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var lJson = JObject.Parse(await lHttp.GetStringAsync(new Uri(lBase, "latest.json")));
                    string lVersion = (string)lJson["version"] ?? "";
                    string lUrl = (string)lJson["url"];
                    DateTime? lReleasedOn = null;
                    if (DateTime.TryParse((string)lJson["releasedOn"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var lDate))
                        lReleasedOn = lDate;
                    if (!string.IsNullOrWhiteSpace(lUrl))
                        lUrl = new Uri(lBase, lUrl).ToString();

                    bool lNewer = !string.IsNullOrWhiteSpace(lUrl) && mIsNewer(lVersion, vLocalVersion);
                    return (lNewer, lVersion, lUrl, lReleasedOn);
                }
            }
            catch (Exception ex)
            {
                TLogger.mLog("[Update] check failed: " + ex.Message);
                return (false, vLocalVersion, null, null);
            }
        }

        /// <summary>
        /// Compares "v1.012"-style versions by their numbers, so v0.40 is newer than v0.39.
        /// </summary>
        private static bool mIsNewer(string vRemote, string vLocal)
        {
            if (Version.TryParse(mTrimV(vRemote), out var lRemote) && Version.TryParse(mTrimV(vLocal), out var lLocal))
                return lRemote > lLocal;
            return false;
        }

        private static string mTrimV(string vVersion)
        {
            return (vVersion ?? "").Trim().TrimStart('v', 'V');
        }
    }
}
