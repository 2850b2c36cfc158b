using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    public class FormDataFilesTests
    {
        // FrmCrypro cannot be built under Mono (its designer code starts a DataVisualization chart),
        // so its copy step runs on an instance made without the constructor, as btnBackup/btnRestore call it.
        private static bool mCopyifExists(string vFile, string vDestination, bool vCreateFolder)
        {
            var lForm = FormatterServices.GetUninitializedObject(typeof(FrmCrypro));
            GC.SuppressFinalize(lForm);
            var lMethod = typeof(FrmCrypro).GetMethod("mCopyifExists", BindingFlags.Instance | BindingFlags.NonPublic);
            return (bool)lMethod.Invoke(lForm, new object[] { vFile, vDestination, vCreateFolder });
        }

        // A backup goes into a dated folder beside the chosen file; a restore from there puts
        // the files back into the application folder; a missing file is skipped.
        [Fact]
        public void BackupThenRestore_BringsTheDataFilesBack()
        {
            string lRoot = Path.Combine(Path.GetTempPath(), "gallavia-backup-" + Guid.NewGuid().ToString("N"));
            string lApp = Path.Combine(lRoot, "app"), lBackups = Path.Combine(lRoot, "backups");
            Directory.CreateDirectory(lApp);
            Directory.CreateDirectory(lBackups);
            File.WriteAllText(Path.Combine(lApp, "kpvbotstate.txt"), "1\nBTCUSDT\n");

            Assert.True(mCopyifExists(Path.Combine(lApp, "kpvbotstate.txt"), Path.Combine(lBackups, "backup.bak"), true));
            Assert.True(mCopyifExists(Path.Combine(lApp, "trades.json"), Path.Combine(lBackups, "backup.bak"), true));

            string lDated = Path.Combine(lBackups, DateTime.Now.ToString("yyyyMMdd"));
            Assert.Equal(new[] { Path.Combine(lDated, "kpvbotstate.txt") }, Directory.GetFiles(lDated));

            File.WriteAllText(Path.Combine(lApp, "kpvbotstate.txt"), "0\nETHUSDT\n");
            Assert.True(mCopyifExists(Path.Combine(lDated, "kpvbotstate.txt"), Path.Combine(lApp, "configClient.dat"), false));
            Assert.Equal("1\nBTCUSDT\n", File.ReadAllText(Path.Combine(lApp, "kpvbotstate.txt")));
        }
    }
}
