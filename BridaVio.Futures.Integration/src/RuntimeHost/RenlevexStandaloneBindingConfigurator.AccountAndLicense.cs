/*
 * Converts legacy records (TAdvisorySignal, TFuturesPositionRecord) into the new UI's
 * AdvisorySignal and FuturesPosition, and implements the profile, password, Binance-key, licence
 * and update operations on top of licenseManager and its user vault. Mapping copies every
 * same-named public property by reflection first, then overwrites chosen members by name through
 * mSetMember. mSetMember, mTryConvert and mReadMember silently skip any member that is absent,
 * read-only or not convertible. Operations that change the vault build a new TBridaVioUser from
 * the current one with one part replaced, save it encrypted, and mark the in-memory user with
 * RequireReload. Updates run in a fixed order: check, download the zip to a temp folder, extract
 * it, then launch setup.exe.
 */
using MeldaNo.Logger;

using BridaVioNetLibrary;

using GallaVia;

using BridaVio.Futures.Core.Models;

using BridaVio.Advisory;


using BridaVio.Futures.Core;









using Microsoft.Extensions.DependencyInjection;





using System;

using System.Collections.Concurrent;

using System.Collections.Generic;


using System.Data;

using System.Diagnostics;

using System.Globalization;

using System.IO;

using System.IO.Compression;

using System.Linq;

using System.Net;

using System.Net.Http;

using System.Reflection;




using System.Threading;

using System.Threading.Tasks;

using System.Windows.Forms;

using static GallaVia.TFuturesPositionRecord;




namespace BridaVio.Futures.Integration.RuntimeHost

{
    public sealed partial class RenlevexStandaloneBindingConfigurator

    {

        /// <summary>
        /// Returns null for a null source. The reflective copy runs first so that every explicit
        /// mSetMember below overwrites whatever the copy put in a same-named property. When
        /// position is given, Pnl comes from that position instead of the signal.
        /// </summary>
        private static AdvisorySignal mMapLegacySignal(TAdvisorySignal source, TFuturesPositionRecord position = null)

        {

            if (source == null) return null;



            var target = new AdvisorySignal();

            mCopySameNamedProperties(source, target);



            target.CreatedAtUtc = mNormalizeUtc(source.CreatedAt);

            // Both ClosedAtUtc and ClosedTimeUtc are written so that whichever of the two
            // AdvisorySignal declares gets the value; mSetMember ignores the one that does not
            // exist.
            if (source.ClosedAt.HasValue)

            {

                var closedAt = mNormalizeUtc(source.ClosedAt.Value);

                mSetMember(target, "ClosedAtUtc", closedAt);

                mSetMember(target, "ClosedTimeUtc", closedAt);

            }

            else

            {

                // Null clears a nullable or reference property only; a non-nullable DateTime keeps
                // its value, because mTryConvert refuses null for plain value types.
                mSetMember(target, "ClosedAtUtc", null);

                mSetMember(target, "ClosedTimeUtc", null);

            }



            // Reuse the existing standalone/dashboard names as additional temporal aliases.

            mSetMember(target, "Timestamp", target.CreatedAtUtc);

            mSetMember(target, "TimeUtc", target.CreatedAtUtc);



            mSetMember(target, "Score", source.RawScore);

            // Example: FinalExecutionQty 0.5 gives Quantity 0.5, while FinalExecutionQty 0 (or
            // below) with BaseQty 1.2 gives 1.2.
            mSetMember(target, "Quantity", source.FinalExecutionQty > 0 ? source.FinalExecutionQty : source.BaseQty);

            mSetMember(target, "AllocationPct", source.AdaptiveAllocationPct);

            mSetMember(target, "AdaptiveTier", source.AdaptiveAllocationTier);



            // Legacy signals do not store signal-level realized PnL. Use the linked position when available.

            if (position != null)

                mSetMember(target, "Pnl", position.IsOpen ? 0m : (position.RealizedPnl ?? 0m));

            else

                mSetMember(target, "Pnl", source.RecoveredNetPnl);



            // Enums are passed as their names; if the target member is itself an enum, mTryConvert
            // parses the name back case-insensitively.
            mSetMember(target, "Status", source.Status.ToString());

            mSetMember(target, "Outcome", source.Outcome.ToString());

            // Only a gate that was both evaluated and passed counts as Pass; an unevaluated gate
            // maps to Fail.
            target.Gate = source.GateEvaluated && source.GatePass ? Core.Enums.GateResult.Pass : Core.Enums.GateResult.Fail;



            if (source.Advisory != null && source.Advisory.Rationale != null)

            {

                mSetMember(target, "Rationale", source.Advisory.Rationale);

                // The same rationale lines are also joined with Environment.NewLine into one
                // string, for members that hold plain text.
                mSetMember(target, "RationaleText", string.Join(Environment.NewLine, source.Advisory.Rationale));

            }



            return target;

        }



        /// <summary>
        /// Returns null for a null source. Copy first, then named overrides, as in
        /// mMapLegacySignal. When signal is given, its targets and stops take priority over the
        /// position's own prices, and its Id becomes SignalId.
        /// </summary>
        private static FuturesPosition mMapLegacyPosition(TFuturesPositionRecord source, TAdvisorySignal signal = null)

        {

            if (source == null) return null;



            var target = new FuturesPosition();

            mCopySameNamedProperties(source, target);



            mSetMember(target, "Id", source.Id);



            if (source.OpenOrderId.HasValue)

            {

                // The order id goes into EntryOrderId as invariant text (12345 becomes "12345",
                // with no group separators) and into OpenOrderId as the raw number.
                var orderIdText = source.OpenOrderId.Value.ToString(CultureInfo.InvariantCulture);

                mSetMember(target, "EntryOrderId", orderIdText);

                mSetMember(target, "OpenOrderId", source.OpenOrderId.Value);

            }



            if (signal != null)

                mSetMember(target, "SignalId", signal.Id);



            var openTime = mNormalizeUtc(source.OpenTimeUtc);

            mSetMember(target, "OpenTimeUtc", openTime);

            mSetMember(target, "OpenedAtUtc", openTime);



            if (source.CloseTimeUtc.HasValue)

            {

                var closeTime = mNormalizeUtc(source.CloseTimeUtc.Value);

                mSetMember(target, "CloseTimeUtc", closeTime);

                mSetMember(target, "ClosedAtUtc", closeTime);

            }

            else

            {

                mSetMember(target, "CloseTimeUtc", null);

                mSetMember(target, "ClosedAtUtc", null);

            }



            mSetMember(target, "Side", source.Side.ToString());

            // Status is derived only from IsOpen, not from any status held on the legacy record.
            mSetMember(target, "Status", source.IsOpen ? "Open" : "Closed");

            mSetMember(target, "EntryPrice", source.EntryPrice);



            // Zero or negative prices count as missing. Example: a position TP of null with signal
            // TakeProfit1 105 gives 105. Signal TakeProfit1 0 with position TP 104 gives 104. Both
            // missing gives 0. TP2 and the hard stop have no fallback on the position, so without
            // a signal they are 0.
            var takeProfit = source.TakeProfitPrice.HasValue && source.TakeProfitPrice.Value > 0

                           ? source.TakeProfitPrice.Value

                           : 0m;



            var softStopLoss = source.StopLossPrice.HasValue && source.StopLossPrice.Value > 0

                             ? source.StopLossPrice.Value

                             : 0m;



            var takeProfit1 = signal != null && signal.TakeProfit1 > 0

                            ? signal.TakeProfit1

                            : takeProfit;



            var takeProfit2 = signal != null && signal.TakeProfit2 > 0

                            ? signal.TakeProfit2

                            : 0m;



            var softStopLossFromSignal = signal != null && signal.StopLoss > 0

                                       ? signal.StopLoss

                                       : softStopLoss;



            var hardStopLoss = signal != null && signal.HardStopLoss > 0

                             ? signal.HardStopLoss

                             : 0m;



            // Each value is written under several alias names so that whichever of them
            // FuturesPosition declares is filled; absent names are skipped.
            mSetMember(target, "TakeProfit", takeProfit1);

            mSetMember(target, "TakeProfit1", takeProfit1);

            mSetMember(target, "Tp", takeProfit1);

            mSetMember(target, "Tp1", takeProfit1);

            mSetMember(target, "TakeProfit2", takeProfit2);

            mSetMember(target, "Tp2", takeProfit2);

            mSetMember(target, "StopLoss", softStopLossFromSignal);

            mSetMember(target, "SoftStopLoss", softStopLossFromSignal);

            mSetMember(target, "SoftSl", softStopLossFromSignal);

            mSetMember(target, "HardStopLoss", hardStopLoss);

            mSetMember(target, "HardSl", hardStopLoss);



            mSetMember(target, "ClosePrice", source.ExitPrice);

            mSetMember(target, "ExitPrice", source.ExitPrice);



            // The absolute value makes a negative quantity positive (-2 becomes 2). Notional and
            // margin below are computed from it.
            var quantity = Math.Abs(source.Quantity);

            mSetMember(target, "Quantity", quantity);



            var notional = Math.Abs(source.EntryPrice * quantity);

            mSetMember(target, "Notional", notional);



            // Example: entry 50000 and quantity 2 give notional 100000. Leverage 10 gives margin
            // 10000. Leverage 0 leaves Leverage as copied and sets margin to 0, which also avoids
            // dividing by zero.
            if (source.Leverage > 0)

                mSetMember(target, "Leverage", source.Leverage);



            var margin = source.Leverage > 0 ? notional / source.Leverage : 0m;

            mSetMember(target, "Margin", margin);



            mSetMember(target, "UnrealizedPnl", source.UnRealizedPnl ?? 0m);

            mSetMember(target, "RealizedPnl", source.RealizedPnl ?? 0m);

            mSetMember(target, "ExitReason", source.ExitReason.ToString());



            // ROI is computed from the legacy record through mGetLegacyPositionPnl, not from the
            // values mapped above.
            mSetMember(target, "RoiPct", mPositionRoiPct(source, mGetLegacyPositionPnl(source)));



            return target;

        }



        /// <summary>
        /// Without a loaded user the machine id is built from the machine name and the manager's
        /// local GUID, and the email is empty. With a user, both come from the user and its
        /// LicenseInfo, and the machine id is empty when LicenseInfo is null.
        /// </summary>
        private UserProfile mBindingGetProfile()

        {

            if (licenseManager.BridaVioUser == null)

                return new UserProfile

                {

                    Email = string.Empty,

                    MachineId = $"{Environment.MachineName}_{licenseManager.mGetOrCreateLocalGuid()}"

                };



            var user = licenseManager.BridaVioUser;



            return new UserProfile

            {

                Email = user.UserEmail,

                MachineId = user.LicenseInfo != null ? user.LicenseInfo.MachineId : string.Empty

            };

        }



        private Task mBindingSaveProfileAsync(UserProfile profile)

        {

            if (profile == null)

                throw new ArgumentNullException(nameof(profile));



            // Email and MachineId are part of the license identity in the existing vault.

            // Allow only no-op saves to avoid bypassing licensing.

            var current = mBindingGetProfile();



            var sameEmail = string.Equals(profile.Email ?? "", current.Email ?? "", StringComparison.OrdinalIgnoreCase);

            var sameMachine = string.Equals(profile.MachineId ?? "", current.MachineId ?? "", StringComparison.Ordinal);



            if (sameEmail && sameMachine)

                return Task.CompletedTask;



            throw new InvalidOperationException("Email/Machine ID are license identity fields in the existing RENLEVEX vault. Use the existing New User / License workflow to change them.");

        }



        /// <summary>
        /// Returns false when there is no user, the password is empty, or unprotecting fails. Only
        /// the exception message is logged, and the comparison is case-sensitive.
        /// </summary>
        private bool mBindingVerifyPassword(string password)

        {

            if (licenseManager == null || licenseManager.BridaVioUser == null)

                return false;



            if (string.IsNullOrEmpty(password))

                return false;



            try

            {

                // The stored password is DPAPI-protected.

                var storedPassword = TDpapiHelper.mUnprotect(licenseManager.BridaVioUser.Password);

                return string.Equals(password, storedPassword, StringComparison.Ordinal);

            }

            catch (Exception e)

            {

                TLogger.mLog("[NewUI] Password verification failed: " + e.Message);

                return false;

            }

        }



        private Task<bool> mBindingLoginAsync(string email, string password)

        {

            if (licenseManager == null || licenseManager.BridaVioUser == null)

                return Task.FromResult(false);



            var emailMatches = string.IsNullOrWhiteSpace(email)

                || string.Equals(email.Trim(), licenseManager.BridaVioUser.UserEmail, StringComparison.OrdinalIgnoreCase);



            if (!emailMatches)

                return Task.FromResult(false);



            return Task.FromResult(mBindingVerifyPassword(password));

        }



        /// <summary>
        /// Fails without changing anything unless the current password verifies and the new one is
        /// non-empty. The new user keeps the old licence and keys and replaces only the password.
        /// licenseManager.BridaVioUser is not swapped here, so mBindingVerifyPassword keeps
        /// checking the old password until the user is reloaded.
        /// </summary>
        private Task<bool> mBindingChangePasswordAsync(string currentPassword, string newPassword)

        {

            if (!mBindingVerifyPassword(currentPassword))

                return Task.FromResult(false);



            if (string.IsNullOrEmpty(newPassword))

                return Task.FromResult(false);



            try

            {

                // Preserve original vault encoding: base64(DPAPI(password)).

                string updatedPassword = Convert.ToBase64String(TDpapiHelper.mProtect(newPassword));



                var oldVrb = licenseManager.BridaVioUser;



                var newVrb = new TBridaVioUser(

                    oldVrb.LicenseInfo.UserEmail,

                    oldVrb.LicenseInfo,

                    oldVrb.BAKey,

                    oldVrb.BSKey,

                    updatedPassword

                );



                TBridaVioUser.mSaveEncryptedVault(

                    newVrb,

                    TBridaVioUser.mGetUserVault()

                );



                // The flag is set on the old in-memory object only after the save has returned; if
                // the save throws, the flag stays unset and false is returned.
                oldVrb.RequireReload = true;



                return Task.FromResult(true);

            }

            catch (Exception e)

            {

                TLogger.mLog("[NewUI] Change password failed: " + e);

                return Task.FromResult(false);

            }

        }



        /// <summary>
        /// Without a user, an empty info object is returned. HasKeys needs both keys to be
        /// non-blank. Only the API key is unprotected, to show its last four characters; a key of
        /// four characters or fewer is returned whole, and an unprotect failure yields "". The
        /// secret key is not decrypted.
        /// </summary>
        private BinanceCredentialsInfo mBindingGetCredentialsInfo()

        {

            var info = new BinanceCredentialsInfo();



            if (licenseManager == null || licenseManager.BridaVioUser == null)

                return info;



            var vrb = licenseManager.BridaVioUser;



            info.HasKeys =

                !string.IsNullOrWhiteSpace(vrb.BAKey) &&

                !string.IsNullOrWhiteSpace(vrb.BSKey);



            try

            {

                string plainKey = string.IsNullOrWhiteSpace(vrb.BAKey)

                    ? string.Empty

                    : TDpapiHelper.mUnprotect(vrb.BAKey);



                info.ApiKeyLast4 =

                    plainKey.Length > 4

                        ? plainKey.Substring(plainKey.Length - 4)

                        : plainKey;

            }

            catch

            {

                info.ApiKeyLast4 = string.Empty;

            }



            // No update time is tracked here, so this is set to null on every call.
            info.UpdatedAtUtc = null;



            return info;

        }



        /// <summary>
        /// Throws before touching the vault when no user exists. A null key is protected as an
        /// empty string rather than rejected. The licence and password are carried over unchanged,
        /// and only the old in-memory user is flagged for reload.
        /// </summary>
        private Task mBindingUpdateBinanceKeysAsync(string apiKey, string secretKey)

        {

            if (licenseManager == null || licenseManager.BridaVioUser == null)

                throw new InvalidOperationException("A RENLEVEX user must exist before Binance keys can be updated.");



            // Preserve original vault encoding: base64(DPAPI(value)).

            string protectedApiKey = Convert.ToBase64String(

                TDpapiHelper.mProtect(apiKey ?? string.Empty)

            );



            string protectedSecretKey = Convert.ToBase64String(

                TDpapiHelper.mProtect(secretKey ?? string.Empty)

            );



            var oldVrb = licenseManager.BridaVioUser;



            var newVrb = new TBridaVioUser(

                oldVrb.LicenseInfo.UserEmail,

                oldVrb.LicenseInfo,

                protectedApiKey,

                protectedSecretKey,

                oldVrb.Password

            );



            TBridaVioUser.mSaveEncryptedVault(

                newVrb,

                TBridaVioUser.mGetUserVault()

            );



            oldVrb.RequireReload = true;



            TLogger.mLog("[NewUI] Binance API credentials updated in the existing encrypted RENLEVEX user vault; reload required.");



            return Task.CompletedTask;

        }



        /// <summary>
        /// The status checks run in order. Days left of zero or less give "Expired" even for a
        /// valid licence. Otherwise, a valid licence whose Subscription equals "trial" in any case
        /// gives "Trial", any other valid licence gives "Valid", and the rest give "Invalid".
        /// Example: 5 days, "TRIAL", valid gives "Trial".
        /// </summary>
        private LicenseInfo mBindingMapLicenseInfo()

        {

            var info = new LicenseInfo();



            if (licenseManager == null ||

                licenseManager.BridaVioUser == null ||

                licenseManager.BridaVioUser.LicenseInfo == null)

            {

                // Status is set by name so it converts to whatever type LicenseInfo.Status has; on
                // this early return every other field stays at its default.
                mSetMember(info, "Status", "Invalid");

                return info;

            }



            var lic = licenseManager.BridaVioUser.LicenseInfo;



            var daysLeft = lic.mGetDaysLeft();

            var package = lic.Subscription ?? string.Empty;



            string status;



            if (daysLeft <= 0)

                status = "Expired";

            else if (lic.ValidLicense && package.Equals("trial", StringComparison.OrdinalIgnoreCase))

                status = "Trial";

            else if (lic.ValidLicense)

                status = "Valid";

            else

                status = "Invalid";



            mSetMember(info, "Status", status);



            info.MessageChannel = lic.MessageChannel;



            info.ExpiryDate = lic.Expiry;

            info.RequestedDate = lic.RequestDate;

            info.PackageName = package;

            info.DaysRemaining = daysLeft;



            return info;

        }



        /// <summary>
        /// Index 0 to 3 selects the trial, base, three-month and twelve-month candidates. Each name
        /// is tried as a public or non-public property, then as a field, ignoring case, and the
        /// first member found wins. An index outside 0 to 3, a missing member or a non-decimal
        /// value gives 0.
        /// </summary>
        private decimal mReadLicensePackagePrice(int index)

        {

            string[][] fieldNames =

            {

                new[] { "TrialPrice", "trialPrice", "_trialPrice" },

                new[] { "BasePrice", "basePrice", "BasicPrice", "_basePrice" },

                new[] { "ThreeMonthPrice", "threeMonthPrice", "_threeMonthPrice" },

                new[] { "TwelveMonthPrice", "twelveMonthPrice", "_twelveMonthPrice" }

            };



            if (index < 0 || index >= fieldNames.Length)

                return 0m;



            return mReadDecimal(licenseManager, fieldNames[index]);

        }



        /// <summary>
        /// The name is tested before the index, and the first match wins. Example: "Basic" at index
        /// 1 gives "1 Month". "Pro 12" at index 2 gives "3 Months", because the index-2 test comes
        /// before the "12" test. Any name at index 0 gives "7 Days".
        /// </summary>
        private static string mPackagePeriod(string name, int index)

        {

            var text = (name ?? string.Empty).ToLowerInvariant();



            if (text.Contains("trial") || index == 0)

                return "7 Days";



            if (text.Contains("3") || index == 2)

                return "3 Months";



            if (text.Contains("12") || index == 3)

                return "12 Months";



            return "1 Month";

        }



        /// <summary>
        /// Builds a user with a new licence for the resolved package and hands it to
        /// mSendLicenseRequest; nothing is written to the vault here. True means that call returned
        /// without throwing, and any exception is logged and turned into false.
        /// </summary>
        private Task<bool> mBindingRequestLicenseAsync(string packageName)

        {

            if (licenseManager == null || licenseManager.BridaVioUser == null)

                return Task.FromResult(false);



            try

            {

                var selectedPackage = mResolvePackageName(packageName);



                var updatedLicense = TLicenseInfo.NewInstance(

                    licenseManager.BridaVioUser.LicenseInfo,

                    selectedPackage

                );



                var oldVrb = licenseManager.BridaVioUser;



                var newVrb = new TBridaVioUser(

                    oldVrb.LicenseInfo.UserEmail,

                    updatedLicense,

                    oldVrb.BAKey,

                    oldVrb.BSKey,

                    oldVrb.Password

                );



                licenseManager.mSendLicenseRequest(newVrb);



                return Task.FromResult(true);

            }

            catch (Exception e)

            {

                TLogger.mLog("[NewUI] License request failed: " + e);

                return Task.FromResult(false);

            }

        }



        private string mResolvePackageName(string requested)

        {

            // With no price tags, the requested name is returned as given, even when it is null.
            // Otherwise a case-insensitive match is used, falling back to the first tag. Example:
            // tags ["Trial","Basic"] map "basic" to "Basic" and "gold" to "Trial".
            var names = licenseManager.subscription_price_tag ?? new string[0];



            if (names.Length == 0)

                return requested;



            return names.FirstOrDefault(x =>

                string.Equals(x, requested, StringComparison.OrdinalIgnoreCase)

            ) ?? names[0];

        }





        /// <summary>
        /// Shows a modal WinForms dialog, so it must be called on an STA (UI) thread. If the dialog
        /// is cancelled, nothing happens. Otherwise the chosen file is copied into the licence
        /// vault under its own file name, the vault is checked with the password, and
        /// mCleanAllLicenses runs with the copied file only when the check passes.
        /// </summary>
        public static void NewLoadLicense(OpenFileDialog openFileDialog1,

                                          TBridaVioLicenseManager licenseManager,

                                          string password)

        {

            openFileDialog1.Title = "Get BridaVio License Key File";

            var cts = new CancellationTokenSource();



            var databaseFolder = TBridaVioLicenseManager.mGetCryptoLicenseVault();

            openFileDialog1.Filter = "License|*.kpvlic";



            if (openFileDialog1.ShowDialog() == DialogResult.OK)

            {

                // Copy chosen license into the vault before checking it.

                string tempFile = Path.Combine(

                    databaseFolder,

                    Path.GetFileName(openFileDialog1.FileName)

                );



                if (File.Exists(openFileDialog1.FileName))

                    File.Copy(openFileDialog1.FileName, tempFile);



                // Blocks the calling thread on the async check through .Result; Item2 of the
                // returned tuple is the validity flag.
                bool isLicenseValid = licenseManager

                    .mCheckLocalLicense(password, databaseFolder, cts.Token, false)

                    .Result

                    .Item2;



                if (isLicenseValid)

                {

                    licenseManager.mCleanAllLicenses(tempFile);



                    MessageBox.Show(

                        "License loaded successfully... close and reopen your application",

                        "License Manager",

                        MessageBoxButtons.OK,

                        MessageBoxIcon.Hand

                    );

                }

                else

                {

                    MessageBox.Show(

                        "Invalid License detected...",

                        "License Manager",

                        MessageBoxButtons.OK,

                        MessageBoxIcon.Hand

                    );

                }

            }

        }



        /// <summary>
        /// path only preselects the dialog's folder and file, and a malformed path is ignored. The
        /// dialog is shown in every case, and the returned info reflects the licence state after
        /// the dialog, whether or not a file was loaded.
        /// </summary>
        private Task<LicenseInfo> mBindingLoadLicenseFileAsync(string path, string password)

        {

            using (var dialog = new OpenFileDialog())

            {

                if (!string.IsNullOrWhiteSpace(path))

                {

                    try

                    {

                        dialog.InitialDirectory = Path.GetDirectoryName(path);

                        dialog.FileName = Path.GetFileName(path);

                    }

                    catch

                    {

                    }

                }



                NewLoadLicense(dialog, licenseManager, password);

            }



            return Task.FromResult(mBindingMapLicenseInfo());

        }



        /// <summary>
        /// When no update is available, AvailableVersion repeats the current version and
        /// DownloadUrl is null, so passing that info to mBindingDownloadAndInstallAsync throws. The
        /// changelog is an empty array.
        /// </summary>
        private async Task<UpdateInfo> mBindingCheckForUpdatesAsync()

        {

            var checkResult = await TRenlevexUpdateChecker.CheckAsync(currentVersion);



            bool availableUpdate = checkResult.Item1;

            string advisedVersion = checkResult.Item2;

            string zipUrl = checkResult.Item3;

            DateTime? releasedOn = checkResult.Item4;



            return new UpdateInfo

            {

                CurrentVersion = currentVersion,

                AvailableVersion = availableUpdate ? advisedVersion : currentVersion,

                ReleasedOn = releasedOn,

                Changelog = new string[0],

                DownloadUrl = availableUpdate ? zipUrl : null

            };

        }



        /// <summary>
        /// Progress runs 0, then 0 to 90 during the download, then 92 after it, 96 after
        /// extraction, 98 once setup.exe is found, and 100 after launch. The method returns once
        /// the installer has started and does not wait for it. progress may be null.
        /// </summary>
        private async Task mBindingDownloadAndInstallAsync(

            UpdateInfo update,

            IProgress<int> progress)

        {

            if (update == null)

                throw new ArgumentNullException(nameof(update));



            if (string.IsNullOrWhiteSpace(update.DownloadUrl))

                throw new InvalidOperationException("The update download URL is missing.");



            if (string.IsNullOrWhiteSpace(update.AvailableVersion))

                throw new InvalidOperationException("The available version is missing.");



            var updateFolder = Path.Combine(

                Path.GetTempPath(),

                "BridaVio",

                "Updates",

                update.AvailableVersion

            );



            var zipPath = Path.Combine(

                updateFolder,

                "BridaVio-setup-fut-" + update.AvailableVersion + ".zip"

            );



            var extractPath = Path.Combine(

                updateFolder,

                "Package"

            );



            // The per-version folder is wiped first, so a stale zip or extracted files from an
            // earlier attempt cannot collide with this download or the extraction.
            if (Directory.Exists(updateFolder))

                Directory.Delete(updateFolder, true);



            Directory.CreateDirectory(updateFolder);



            progress?.Report(0);



            // Legacy targets may not default to TLS 1.2.

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;



            using (var handler = new HttpClientHandler())

            using (var http = new HttpClient(handler))

            {

                handler.AllowAutoRedirect = true;



                using (var response = await http.GetAsync(

                    update.DownloadUrl,

                    HttpCompletionOption.ResponseHeadersRead))

                {

                    response.EnsureSuccessStatusCode();



                    var contentLength = response.Content.Headers.ContentLength;



                    using (var source = await response.Content.ReadAsStreamAsync())

                    using (var destination = new FileStream(

                        zipPath,

                        FileMode.Create,

                        FileAccess.Write,

                        FileShare.None))

                    {

                        var buffer = new byte[81920];

                        long totalRead = 0;

                        int read;



                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)

                        {

                            await destination.WriteAsync(buffer, 0, read);



                            totalRead += read;



                            if (contentLength.HasValue && contentLength.Value > 0)

                            {

                                // The download fills 90 percent of the bar: 45 MB read of 90 MB
                                // reports 45. Without a Content-Length header no download progress
                                // is reported, and the bar jumps from 0 to 92.
                                var percent = (int)((totalRead * 90) / contentLength.Value);

                                progress?.Report(Math.Min(percent, 90));

                            }

                        }

                    }

                }

            }



            progress?.Report(92);



            Directory.CreateDirectory(extractPath);



            ZipFile.ExtractToDirectory(zipPath, extractPath);



            progress?.Report(96);



            var setupPath = Path.Combine(

                extractPath,

                "Release",

                "setup.exe"

            );



            // Release\setup.exe is preferred. Otherwise the first setup.exe found anywhere in the
            // package is used, and having none throws FileNotFoundException.
            if (!File.Exists(setupPath))

            {

                var found = Directory.GetFiles(

                    extractPath,

                    "setup.exe",

                    SearchOption.AllDirectories

                );



                if (found.Length == 0)

                    throw new FileNotFoundException(

                        "The update package does not contain setup.exe."

                    );



                setupPath = found[0];

            }



            progress?.Report(98);



            Process.Start(new ProcessStartInfo

            {

                FileName = setupPath,

                WorkingDirectory = Path.GetDirectoryName(setupPath),

                UseShellExecute = true

            });



            progress?.Report(100);

        }

        /// <summary>
        /// Returns an empty list when the runtime or its store is absent; otherwise entries are
        /// sorted newest first by date.
        /// </summary>
        private Task<IReadOnlyList<KeyValuePair<string, DateTime>>> mBindingGetUpdateHistoryAsync()

        {

            IReadOnlyList<KeyValuePair<string, DateTime>> systemUpdates =

                    new List<KeyValuePair<string, DateTime>>();



            if (_runtime != null && _runtime.UpdateHistoryStore != null)

            {

                systemUpdates = _runtime.UpdateHistoryStore.Load()

                    .OrderByDescending(x => x.Value)

                    .ToList();

            }



            return Task.FromResult(systemUpdates);

        }



        private string mBindingGetCurrentSymbol()

        {

            return "BTCUSDT";

        }



        /// <summary>
        /// The settings delegate is invoked on every call. A blank or missing timeframe falls back
        /// to "24h", and a set one is returned trimmed.
        /// </summary>
        private string mBindingGetCurrentTimeframe()

        {

            var settings = _settingsProvider();

            if (settings != null && !string.IsNullOrWhiteSpace(settings.Timeframe))

                return settings.Timeframe.Trim();



            return "24h";

        }

        /// <summary>
        /// MinValue and UTC values pass through unchanged, and Local values are converted.
        /// Unspecified values are relabelled as UTC without shifting, so 10:00 Unspecified becomes
        /// 10:00 UTC.
        /// </summary>
        private static DateTime mAsUtc(DateTime value)

        {

            if (value == DateTime.MinValue) return value;

            if (value.Kind == DateTimeKind.Utc) return value;

            if (value.Kind == DateTimeKind.Local) return value.ToUniversalTime();

            return DateTime.SpecifyKind(value, DateTimeKind.Utc);

        }



        /// <summary>
        /// Null becomes "". A value containing a comma, quote or line break is wrapped in quotes
        /// with inner quotes doubled, so He said "hi", ok becomes "He said ""hi"", ok".
        /// </summary>
        private static string mCsv(string value)

        {

            value = value ?? string.Empty;

            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)

                return value;



            return "\"" + value.Replace("\"", "\"\"") + "\"";

        }



        /// <summary>
        /// Properties are matched by name ignoring case and converted through mTryConvert. Any
        /// property that fails to read, convert or set is skipped on its own, and the remaining
        /// ones are still copied.
        /// </summary>
        private static void mCopySameNamedProperties(object source, object target)

        {

            if (source == null || target == null) return;



            var sourceProperties = source.GetType()

                .GetProperties(BindingFlags.Instance | BindingFlags.Public)

                .Where(p => p.CanRead)

                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);



            foreach (var targetProperty in target.GetType()

                .GetProperties(BindingFlags.Instance | BindingFlags.Public)

                .Where(p => p.CanWrite))

            {

                if (!sourceProperties.TryGetValue(targetProperty.Name, out var sourceProperty))

                    continue;



                try

                {

                    var raw = sourceProperty.GetValue(source, null);

                    if (mTryConvert(raw, targetProperty.PropertyType, out var converted))

                        targetProperty.SetValue(target, converted, null);

                }

                catch

                {

                }

            }

        }



        /// <summary>
        /// Looks only at public instance properties, ignoring case, not at fields. A missing,
        /// read-only or unconvertible member is a silent no-op, which is what lets callers write
        /// several alias names.
        /// </summary>
        private static void mSetMember(object target, string name, object value)

        {

            if (target == null || string.IsNullOrWhiteSpace(name)) return;



            var property = target.GetType().GetProperty(

                name,

                BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);



            if (property == null || !property.CanWrite) return;



            try

            {

                if (mTryConvert(value, property.PropertyType, out var converted))

                    property.SetValue(target, converted, null);

            }

            catch

            {

            }

        }



        /// <summary>
        /// Returns true with a usable value, or false and leaves the target untouched. Null is
        /// accepted for reference and Nullable&lt;T&gt; targets only. Assignable values pass as
        /// they are, and string collections are rebuilt. Enums parse by name or number, ignoring
        /// case, and Guids parse from text. Anything else goes through Convert.ChangeType with the
        /// invariant culture, so "1.5" becomes 1.5m and "abc" for decimal returns false.
        /// </summary>
        private static bool mTryConvert(object value, Type targetType, out object converted)

        {

            converted = null;

            if (targetType == null) return false;



            var underlying = Nullable.GetUnderlyingType(targetType);

            var actualType = underlying ?? targetType;



            if (value == null)

            {

                if (!actualType.IsValueType || underlying != null)

                {

                    converted = null;

                    return true;

                }



                return false;

            }



            var valueType = value.GetType();

            if (targetType.IsAssignableFrom(valueType) || actualType.IsAssignableFrom(valueType))

            {

                converted = value;

                return true;

            }



            try

            {

                if (mIsStringCollection(targetType))

                {

                    var values = mToStringEnumerable(value);

                    if (values == null) return false;



                    var list = values.ToList();



                    if (targetType == typeof(string[]))

                    {

                        converted = list.ToArray();

                        return true;

                    }



                    if (targetType == typeof(List<string>))

                    {

                        converted = list;

                        return true;

                    }



                    if (targetType.IsAssignableFrom(typeof(List<string>)))

                    {

                        converted = list;

                        return true;

                    }



                    var constructor = targetType.GetConstructor(new[] { typeof(IEnumerable<string>) });

                    if (constructor != null)

                    {

                        converted = constructor.Invoke(new object[] { list });

                        return true;

                    }



                    return false;

                }



                if (actualType.IsEnum)
                {
                    var raw = value is Enum
                        ? value.ToString()
                        : Convert.ToString(value, CultureInfo.InvariantCulture);

                    try
                    {
                        converted = Enum.Parse(actualType, raw, true);
                        return true;
                    }
                    catch (ArgumentException)
                    {
                        return false;
                    }
                }

                if (actualType == typeof(Guid))

                {

                    if (Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var guid))

                    {

                        converted = guid;

                        return true;

                    }



                    return false;

                }



                converted = Convert.ChangeType(value, actualType, CultureInfo.InvariantCulture);

                return true;

            }

            catch

            {

                converted = null;

                return false;

            }

        }



        /// <summary>
        /// Only these exact seven types count; a type such as HashSet&lt;string&gt; is not treated
        /// as a string collection.
        /// </summary>
        private static bool mIsStringCollection(Type type)

        {

            if (type == null) return false;



            if (type == typeof(string[])) return true;

            if (type == typeof(List<string>)) return true;

            if (type == typeof(IEnumerable<string>)) return true;

            if (type == typeof(ICollection<string>)) return true;

            if (type == typeof(IList<string>)) return true;

            if (type == typeof(IReadOnlyCollection<string>)) return true;

            if (type == typeof(IReadOnlyList<string>)) return true;



            return false;

        }

        /// <summary>
        /// For each name in order, a non-indexer property is tried before a field, public or not
        /// and ignoring case. The first member found returns its value even when that value is
        /// null, so later names are not tried. A read that throws moves on to the next name.
        /// </summary>
        private static object mReadMember(object source, string[] names)
        {
            if (source == null || names == null) return null;

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;

                try
                {
                    var property = source.GetType().GetProperty(name, flags);
                    if (property != null && property.CanRead && property.GetIndexParameters().Length == 0)
                        return property.GetValue(source, null);

                    var field = source.GetType().GetField(name, flags);
                    if (field != null)
                        return field.GetValue(source);
                }
                catch
                {
                }
            }

            return null;
        }

        private static bool mReadBool(object source, params string[] names)
        {
            // True only when the member exists and converts to true: "true" gives true, while "1",
            // a missing member or a failed conversion all give false.
            return mTryConvert(mReadMember(source, names), typeof(bool), out var converted) && converted is bool value && value;
        }

        private static string mReadString(object source, params string[] names)
        {
            var raw = mReadMember(source, names);
            // Returns null only when no member was found or its value is null; otherwise the value
            // is formatted with the invariant culture.
            return raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        private static decimal mReadDecimal(object source, params string[] names)
        {
            // A missing member or a value that cannot become a decimal reads as 0, the same as a
            // real zero.
            return mTryConvert(mReadMember(source, names), typeof(decimal), out var converted) && converted is decimal value ? value : 0m;
        }

        /// <summary>
        /// Names are tried in order with an exact, case-sensitive match and a parameter count equal
        /// to args.Length; among overloads of that count, the first one reflection returns is used.
        /// Exceptions thrown by the target arrive wrapped in TargetInvocationException. If no name
        /// matches, MissingMethodException lists the names joined by "/".
        /// </summary>
        private static object mInvokeTrackerMethod(object target, string[] names, object[] args)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));

            args = args ?? new object[0];

            foreach (var name in names ?? new string[0])
            {
                var method = target.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);

                if (method != null)
                    return method.Invoke(target, args);
            }

            throw new MissingMethodException(target.GetType().FullName, string.Join("/", names ?? new string[0]));
        }

        private static IEnumerable<string> mToStringEnumerable(object value)
        {
            if (value == null) return null;

            // A string becomes a single element rather than a sequence of characters. Other
            // enumerables turn each element into invariant text and keep null elements. Any other
            // value gives null, which mTryConvert treats as a failed conversion.
            if (value is string text)
                return new[] { text };

            if (value is System.Collections.IEnumerable items)
                return items.Cast<object>().Select(x => x == null ? null : Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();

            return null;
        }

    }

}
