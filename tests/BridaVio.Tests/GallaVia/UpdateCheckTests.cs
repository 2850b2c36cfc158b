/*
 * Checks TRenlevexUpdateChecker.CheckAsync against an HttpListener on localhost:8095 that answers
 * two requests with the same release JSON. It calls the checker first with an older version and
 * then with the same version. The first call must report the update, its version, the package
 * address made absolute against the server base, and the release date; the second must report
 * none.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    public class UpdateCheckTests
    {
        // The update server (the UpdateServerUrl setting, this machine) names the latest
        // release; only a newer version counts as an update, and its package address comes back whole.
        [Fact]
        public async Task CheckAsync_ReportsOnlyANewerRelease()
        {
            using (var lServer = new HttpListener())
            {
                lServer.Prefixes.Add("http://localhost:8095/");
                lServer.Start();
                var lServing = Task.Run(async () =>
                {
                    // Exactly two responses are served, one for each CheckAsync call, and the test
                    // then awaits lServing.
                    for (int i = 0; i < 2; i++)
                    {
                        var lCtx = await lServer.GetContextAsync();
                        var lBody = Encoding.UTF8.GetBytes("{\"version\":\"v0.40\",\"url\":\"BridaVio-setup-fut-v0.40.zip\",\"releasedOn\":\"2026-11-30\"}");
                        lCtx.Response.OutputStream.Write(lBody, 0, lBody.Length);
                        lCtx.Response.Close();
                    }
                });

                var lNewer = await TRenlevexUpdateChecker.CheckAsync("v0.39");
                var lSame = await TRenlevexUpdateChecker.CheckAsync("v0.40");
                await lServing;

                // The relative url in the JSON comes back with the server address in front of it.
                Assert.Equal((true, "v0.40", "http://localhost:8095/BridaVio-setup-fut-v0.40.zip", (DateTime?)new DateTime(2026, 11, 30)), lNewer);
                Assert.False(lSame.Item1);
            }
        }
    }
}
