/*
 * Puts a three-byte configClient.dat in a temp install folder, runs PostInstall's Install and then
 * Commit with that folder as its target, and checks the file's bytes are unchanged.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using BridaVio.SetupActions;
using Xunit;

namespace BridaVio.Tests.Data
{
    // A reinstall over a bound installation keeps the client configuration it finds.
    public class PostInstallReinstallTests
    {
        [Fact]
        public void CommitLeavesAnExistingClientConfigUntouched()
        {
            var dir = Path.Combine(Path.GetTempPath(), "bv-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var cfg = Path.Combine(dir, "configClient.dat");
            File.WriteAllBytes(cfg, new byte[] { 1, 2, 3 });

            // The command-line entry passes the folder as the targetdir parameter; the null log
            // file path means the context writes no log file.
            var installer = new PostInstall { Context = new InstallContext(null, new[] { "targetdir=\"" + dir + "\"" }) };
            // The same Hashtable goes to both Install and Commit, as the installer framework
            // passes saved state between phases.
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(cfg));
        }
    }
}
