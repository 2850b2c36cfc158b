using System;
using System.IO;
using BridaVioNetLibrary;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    // The user vault is one file beside the program, which the runtime fixtures use too: this
    // test runs alone and puts back what it found.
    [CollectionDefinition("GallaVia user vault", DisableParallelization = true)]
    public class UserVaultCollection { }

    [Collection("GallaVia user vault")]
    public class UserManagementTests
    {
        // On an install with no user (the first-run flow), FrmUserInfoMgn creates the user
        // through the licence manager and the user vault; its licence is not valid yet, and a later
        // change needs the vault password.
        [Fact]
        public void NewUser_IsCreatedUnlicensed_AndChangesNeedThePassword()
        {
            var lManager = new TBridaVioLicenseManager("", "", "", "", 0, "", "", "", "", "", 0, false, "", "", "", "", "", "", "", "", "", 0m, 0m, 0m, 0m, 0, 0, null);
            string lVault = TBridaVioUser.mGetUserVault();
            byte[] lFound = File.Exists(lVault) ? File.ReadAllBytes(lVault) : null;
            File.Delete(lVault);
            try
            {
                using (var lForm = new FrmUserInfoMgn())
                {
                    lForm.mSetLicenseManager(lManager);
                    Assert.Equal("The passwords do not match.", lForm.mSaveUser("trader@localhost", "k", "s", "pw1", "pw2"));
                    Assert.Null(lForm.mSaveUser("trader@localhost", "key-1", "secret-1", "pw1", "pw1"));

                    Assert.Equal("trader@localhost", lManager.BridaVioUser.UserEmail);
                    Assert.False(lManager.BridaVioUser.LicenseInfo.ValidLicense);
                    Assert.Equal("key-1", TDpapiHelper.mUnprotect(TBridaVioUser.mLoadEncryptedVault(lVault).BAKey));

                    lForm.mSetLicenseManager(lManager);
                    Assert.Equal("The vault password is not correct.", lForm.mSaveUser("trader@localhost", "key-2", "secret-2", "wrong", ""));
                    Assert.Null(lForm.mSaveUser("trader@localhost", "key-2", "secret-2", "pw1", ""));
                    Assert.Equal("key-2", TDpapiHelper.mUnprotect(lManager.BridaVioUser.BAKey));
                }
            }
            finally
            {
                if (lFound != null) File.WriteAllBytes(lVault, lFound); else File.Delete(lVault);
            }
        }
    }
}
