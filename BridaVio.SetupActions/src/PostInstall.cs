/*
 * Copies an embedded text resource into the install directory as a DPAPI-encrypted file at
 * installer commit. Commit finds the target directory, reads the resource through
 * ReadEmbeddedJson, encrypts its UTF-8 bytes and writes them. Failures are logged to the temp
 * folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography; // DPAPI
using System.ComponentModel;
using System.Configuration.Install; // Installer

namespace BridaVio.SetupActions
{
    [RunInstaller(true)]
    public sealed class PostInstall : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            try
            {
                // Surrounding quotes are stripped from the path; a missing parameter becomes an
                // empty string, which the next check rejects.
                var targetDir = (Context?.Parameters?["targetdir"] ?? string.Empty).Trim('"');
                if (string.IsNullOrWhiteSpace(targetDir) || !Directory.Exists(targetDir)) return;

                var cfgPath = Path.Combine(targetDir, "configClient.dat");
                // An existing file is never overwritten, so a reinstall keeps the current content.
                if (File.Exists(cfgPath)) return;

                var plainJson = ReadEmbeddedJson("configClient.plain.dat");

                var bytes = Encoding.UTF8.GetBytes(plainJson);
                // LocalMachine scope lets any account on this machine decrypt the file, but not
                // another machine.
                var enc = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(cfgPath, enc);
            }
            catch (Exception ex)
            {
                // Errors are appended rather than rethrown, so this step does not fail the commit.
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "RenlevexSetup.log"),
                    $"[{DateTime.UtcNow:O}] Bootstrap error: {ex}\r\n"
                );
            }
        }

        private static string ReadEmbeddedJson(string nameSuffix)
        {
            var asm = typeof(PostInstall).Assembly;
            var names = asm.GetManifestResourceNames();
            string match = null;
            foreach (var n in names)
            {
                // The first name ending with the suffix, ignoring case, is used.
                if (n.EndsWith(nameSuffix, StringComparison.OrdinalIgnoreCase))
                { match = n; break; }
            }
            if (match == null)
                throw new InvalidOperationException("Embedded resource not found by suffix: " + nameSuffix);

            using (var s = asm.GetManifestResourceStream(match)
                          ?? throw new InvalidOperationException("Failed to open resource stream: " + match))
            using (var sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
