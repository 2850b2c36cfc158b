/*
 * Handles licence start-up and renewal, restart prompts, status banners, the futures position
 * check timer and the advisory schedule timers for the main form. mInitCryptoLicenseManager loads
 * the encrypted config and user vaults through mInitLicense, builds the license manager and wires
 * its events. It then checks the local and e-mailed licence with a password the user types and
 * starts background monitoring on a shared cancellation token. A new-licence event is marshalled
 * to the UI thread and, when the key really differs, either restarts now or stores a pending
 * restart with a one-minute deadline in settings. The futures timer ticks on the UI thread, while
 * the advisory timers run on pool threads and so read controls through Invoke and guard against
 * overlap with flags under a lock.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVioNetLibrary;
using MeldaNo.Logger;
using MeldaNo.UI;
using Logger = MeldaNo.Logger.TLogger;
using UI = MeldaNo.UI;

namespace GallaVia
{
    public partial class FrmCrypro : Form
    {
        /// <summary>
        /// Stores the pending flag and deadline in user settings so they can be read back on a
        /// later run; the "o" round-trip format keeps full precision and the UTC marker, so the
        /// string parses back to the same instant.
        /// </summary>
        private void PersistRestartState()
        {
            Properties.Settings.Default.LicenseRestartPending = _licenseRestartPending;
            Properties.Settings.Default.RestartDeadlineUtc = _restartDeadlineUtc.ToUniversalTime().ToString("o");
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Resets the in-memory flag as well as the stored values, so neither the running form nor
        /// a later run still sees a pending restart.
        /// </summary>
        private void ClearRestartState()
        {
            _licenseRestartPending = false;
            Properties.Settings.Default.LicenseRestartPending = false;
            Properties.Settings.Default.RestartDeadlineUtc = string.Empty;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Loads the config and user objects, then builds the license manager from them and hooks
        /// its four events; when the first-run bootstrap is not bound, the manager is built from
        /// empty strings and zeros instead.
        /// </summary>
        private void mInitLicense()
        {
            var configVault = TBridaVioLicenseManager.mGetClientConfigVault();
            var userVault = TBridaVioUser.mGetUserVault();
            var licenseVault = TBridaVioLicenseManager.mGetCryptoLicenseVault();

            TLicenseConfig CryptoConfig = null;
            TBridaVioUser CryptoUser = null;

            try
            {
                // The user vault is read only after the config succeeds, so a config failure
                // leaves both objects null and both are reported in the non-cryptographic branch
                // below.
                CryptoConfig = TLicenseConfig.mLoadEncryptedConfig(configVault);
                CryptoUser = BridaVioNetLibrary.TBridaVioUser.mLoadEncryptedVault(userVault);
            }
            catch (Exception e)
            {
                // Load failures are reported only when the bootstrap is bound; otherwise the
                // exception is dropped and the unbound constructor below does not need either
                // object.
                if (TFirstRunBootstrap.Bounded)
                {
                    // A cryptographic failure is treated as a vault protected under a different
                    // Windows user, and it is the only case that asks the application to exit.
                    if (e is System.Security.Cryptography.CryptographicException)
                    {
                        UI.MessageBox.Show(
                           "This installation’s license config is bound to a different Windows user.\n" +
                           "Please uninstall and reinstall the app while logged in as the same user who will run it.",
                           "License Config Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        try
                        {
                            // Writing to the startup log in the application folder is wrapped on
                            // its own, so a log failure cannot hide the message the user has
                            // already seen.
                            System.IO.File.AppendAllText(
                                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenlevexStartup.log"),
                                "[resources] " + e.Message + Environment.NewLine);
                        }
                        catch { /* ignore */ }
                        // Application.Exit only asks the message loops to close, so this method
                        // still runs on into the manager construction below.
                        Application.Exit();
                    }
                    else
                    {
                        // Each object that is still null gets its own log entry and dialog; after
                        // a config failure that means two dialogs in a row.
                        if (CryptoConfig == null)
                        {
                            string sMsg = "Config file could not be loaded. Ensure configclient.dat is in the application directory";
                            Logger.mLog(sMsg);
                            UI.MessageBox.Show(sMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        if (CryptoUser == null)
                        {
                            string sMsg = "Kpvuser vaut file could not be loaded. Ensure you have a renlevex crypto user or you logged to application first";
                            Logger.mLog(sMsg);
                            UI.MessageBox.Show(sMsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch { }

            // ---------- Init license manager ----------
            try
            {
                if (!TFirstRunBootstrap.Bounded)
                {
                    licenseManager = new TBridaVioLicenseManager("", "", "", "", 0, "", "", "", "","", 0, false,"", "", "", "", "", "", "", "", "", 0m, 0m, 0m, 0m, 0, 0, null);
                }
                else
                {

                    // In the bound branch the config values are passed straight through; if the
                    // config failed to load, CryptoConfig is null here and the resulting exception
                    // lands in the catch below.
                    licenseManager = new TBridaVioLicenseManager(CryptoConfig.RsaPublicKeyXml, CryptoConfig.RsaPrivateKeyXml, CryptoConfig.MasterKey,
                        CryptoConfig.SmtpHost, CryptoConfig.SmtpPort, CryptoConfig.SmtpUser, CryptoConfig.SmtpPass, CryptoConfig.FromEmail, CryptoConfig.LicenseEmailTo,
                        CryptoConfig.ImapHost, CryptoConfig.ImapPort, CryptoConfig.ImapUseSsl, CryptoConfig.ImapUser, CryptoConfig.ImapPass,
                        CryptoConfig.ZeptoHost, CryptoConfig.ZeptoPass, CryptoConfig.ZeptoUriEmail,
                        CryptoConfig.NowPaymentsHost, CryptoConfig.NowPaymentsKey1, CryptoConfig.NowPayEmail, CryptoConfig.NowPayPass, CryptoConfig.TrialPrice, CryptoConfig.BasePrice,
                        CryptoConfig.ThreeMonthPrice, CryptoConfig.TwelveMonthPrice, CryptoConfig.RenewalWarningDays, CryptoConfig.PerformanceFeePercent, CryptoUser);
                }

                // These handlers are attached with +=, so calling mInitLicense a second time on
                // the same manager would make each event fire its handler twice.
                licenseManager.OnRenewalWarning += LicenseManager_OnRenewalWarning;
                licenseManager.OnRequestLicense += LicenseManager_OnRequestLicense;
                licenseManager.OnStatusMessage += LicenseManager_OnStatusMessage;
                licenseManager.OnNewLicense += LicenseManager_OnNewLicense;
            }
            catch (Exception ex)
            {
                // The same startup log receives the exception text under a "[License Manager]"
                // tag, next to any "[resources]" entry from the vault load above.
                string sMessage = "License Manager not Loaded";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string logPath = System.IO.Path.Combine(baseDir, "RenlevexStartup.log");
                Logger.mLog(sMessage);
                System.IO.File.AppendAllText(logPath, "[License Manager] " + ex.Message + Environment.NewLine);
                UI.MessageBox.Show("License Manager not Loaded", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Compares licences by their unprotected text rather than the stored strings, so two
        /// protected forms of the same key count as the same licence. A failure to unprotect the
        /// new key is swallowed and leaves it empty, while a failure on the old key propagates to
        /// the caller.
        /// </summary>
        private bool IsNewLicense(string license, string oldlicense)
        {
            string unprotectednewLicense = "";
            try
            {
                unprotectednewLicense = TDpapiHelper.mUnprotect(license);
            }
            catch
            {
            }

            string unprotectedCurrentLicense = TDpapiHelper.mUnprotect(oldlicense);

            // Returns true only when a new key is supplied and its plain text differs. For
            // example, the same key saved twice compares equal and gives false.
            if (license != null && unprotectednewLicense != unprotectedCurrentLicense)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares against the key held by the bot controller, using an empty string when the
        /// controller or its key is null; unlike the two-argument overload, a failure to unprotect
        /// the new key is not caught here.
        /// </summary>
        private bool IsNewLicense(string license)
        {
            string unprotectednewLicense = TDpapiHelper.mUnprotect(license);
            string unprotectedCurrentLicense = TDpapiHelper.mUnprotect(_botCtrl?.LicenseyKey == null ? "" : _botCtrl?.LicenseyKey);

            if (license != null && unprotectednewLicense != unprotectedCurrentLicense)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread for each new-licence event. _newCheckLicense remembers the last
        /// key acted on, so repeated events carrying the same key return at once without a second
        /// dialog.
        /// </summary>
        private void mNewLicenseCheckRaised(TLicenseInfo obj)
        {
            string sKey = mLoadLicenseKey();

            if (obj == null || _newCheckLicense == obj.LicenseKey)
            {
                return;
            }
            if (IsNewLicense(obj.LicenseKey, sKey))
            {
                _newCheckLicense = obj.LicenseKey;
                // The dialog is modal, so the steps below wait for the user's answer.
                DialogResult result = UI.MessageBox.Show(
                this, "A new license has been installed.\r\n\r\n" + "To apply it, the app needs to restart. Restart now?", "License updated", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (_botCtrl != null)
                    _botCtrl.LicenseyKey = _newCheckLicense;

                // The key is given to the controller and saved before the answer is checked, so
                // both the restart path and the deferred path keep the new licence.
                TBotStateManager.mSaveActualState(obj.LicenseKey, false);
                if (result == DialogResult.Yes)
                {
                    // The user vault is written before mTrySaveAndShutdown cancels the token and
                    // stops monitoring, so the manager's current user state is kept on disk.
                    TBridaVioUser.mSaveEncryptedVault(licenseManager.BridaVioUser, TBridaVioUser.mGetUserVault());
                    mTrySaveAndShutdown();
                    mSafeRestart();
                    _isNewLicense = false;
                }
                else
                {
                    _licenseRestartPending = true;
                    // Answering No sets the deadline one minute ahead; for example, an answer at
                    // 10:00:00 UTC gives a deadline of 10:01:00, which is stored and handed to the
                    // banner and forced restart timer.
                    _restartDeadlineUtc = DateTime.UtcNow.AddMinutes(1.0);

                    PersistRestartState();
                    ShowRestartBanner();
                    StartForcedRestartTimer();
                }
            }
            // Reached on every path except the early return for a null or already handled licence,
            // where the flag set by the event handler stays true.
            _isNewLicense = false;
        }

        /// <summary>
        /// The flag is set before any other check, so a licence that arrives while start-up is
        /// running is still recorded even though no dialog is shown then. Calls from other threads
        /// are re-posted with BeginInvoke and run again on the UI thread, where the flag is simply
        /// set a second time.
        /// </summary>
        private void LicenseManager_OnNewLicense(TLicenseInfo obj, bool vIsAppRestarting)
        {
            _isNewLicense = true;
            if (_Initializing)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action(() =>
                {
                    LicenseManager_OnNewLicense(obj, vIsAppRestarting);
                }));
                return;
            }
            mNewLicenseCheckRaised(obj);
        }

        /// <summary>
        /// Only asks the application to exit; nothing in this method starts a new process, and any
        /// exception from Exit is swallowed.
        /// </summary>
        private static void mSafeRestart()
        {
            try
            {
                Application.Exit();
            }
            catch { }
        }

        /// <summary>
        /// Wraps the text in double quotes when it holds a space, tab or quote, and escapes inner
        /// quotes with a backslash; for example, C:\My App becomes "C:\My App", while abc is
        /// returned unchanged.
        /// </summary>
        static string QuoteIfNeeded(string s)
        {
            if (s.IndexOfAny(new[] { ' ', '\t', '\"' }) >= 0)
                return "\"" + s.Replace("\"", "\\\"") + "\"";
            return s;
        }

        /// <summary>
        /// Cancels the shared token first so background work sees the stop, then stops both
        /// monitors, saves the running state with the current symbol, the licence file and the
        /// settings, and clears the restart state last. Any exception ends the sequence silently,
        /// so the later steps, including ClearRestartState, are skipped.
        /// </summary>
        private void mTrySaveAndShutdown()
        {
            try
            {

                ct?.Cancel();
                licenseManager?.StopMonitoring();
                licenseManager?.StopMonitoringRequests();
                _botCtrl?.mSaveRunningState(false, txtCurrentSymbol.Text);
                mSaveLicenseFile(licenseManager.CurrentLicFile);
                Logger.mLog("Saving and stopping services. Shutting down application");
                Properties.Settings.Default.Save();
                ClearRestartState();
            }
            catch { }
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it and exceptions outside the try cannot
        /// reach them. _Initializing blocks the new-licence dialog until the end, and every call
        /// creates a fresh token source that the monitors started below use.
        /// </summary>
        private async void mInitCryptoLicenseManager(bool vAppIsRestarting)
        {
            _Initializing = true;
            TAppInitializer.EnsureAppFolders();
            lboxLogs.mLog("Initializing Renlevex Crypto License Manager");
            var licensePath = TBridaVioLicenseManager.mGetCryptoLicenseVault();
            ct = new CancellationTokenSource();

            if (licenseManager == null)
            {
                mInitLicense();
                // The manager and licence file are set up only on the first call; later calls
                // reuse the existing manager and its event handlers.
                mReadLicenseFile();
            }

            string _password = TPasswordPrompt.Show("Please enter your password to access the user vault:");
           
            try
            {
                if (licenseManager.BridaVioUser != null)
                {
                    // An already valid licence just shows its expiry date; otherwise the local
                    // vault is checked first and the e-mail check runs only when the local check
                    // fails.
                    if (!licenseManager.BridaVioUser.LicenseInfo.ValidLicense)
                    {
                        var (isMaxUser, validLic, _) = await licenseManager.mCheckLocalLicense(_password, licensePath, ct.Token, vAppIsRestarting);
                        // These defaults decide the message when the local check succeeds:
                        // validLic true, hasValidLicense true and hasValidEmail false lead to the
                        // third branch, which shows the expiry date.
                        bool hasValidLicense = true, hasValidEmail = false;
                        if (!validLic)
                        {
                            (validLic, hasValidLicense, hasValidEmail) = licenseManager.mCheckLicenseEmailAndValidate(_password, licensePath, licenseManager.BridaVioUser.LicenseInfo.MachineId,
                                licenseManager.BridaVioUser.LicenseInfo.UserEmail, ct.Token, vAppIsRestarting).Result;
                        }

                        // The result triple maps to messages as follows: (false, true, any) gives
                        // "not valid", (any, false, false) gives "not found", (true, true, false)
                        // shows the expiry date, and (true, any, true) reports the licence as
                        // already expired.
                        if (!validLic & hasValidLicense)
                        {
                            mShowLicenseNotification("License is not valid, please request for a new license or renewal");
                        }
                        else if (!hasValidLicense && !hasValidEmail)
                        {
                            mShowLicenseNotification("License not found , please request for a new license or renewal");
                        }
                        else if (!hasValidEmail)
                        {
                            mShowLicenseNotification($"Valid License detected, expiration date {licenseManager.BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}");
                        }
                        else
                        {
                            mShowLicenseNotification($"Valid License detected already expired on {licenseManager.BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}");
                        }
                    }
                    else
                    {
                        mShowLicenseNotification($"Valid License detected, expiration date {licenseManager.BridaVioUser.LicenseInfo.Expiry:yyyy-MM-dd}");
                    }
                }
                Logger.mLog("Initiating Local Services");
                // Monitoring starts whether or not a user was loaded, and it uses the token that
                // mTrySaveAndShutdown cancels.
                licenseManager.mStartMonitoringLicense(14, 24, ct.Token);
                licenseManager.mStartLocalLicenseMonitoring(_password, licensePath, 12, 30, 600, ct.Token);
                Logger.mLog("Local Services Initiated");
            }
            catch (Exception ex)
            {
               Logger.mLog(ex.Message);
            }
            Logger.mLog("Initialization Renlevex Crypto License Completed");
            // This line sits after the catch, so the flag is cleared even when the checks above
            // throw.
            _Initializing = false;
        }

        private void mServiceStatus(bool vstatus)
        {
            if (vstatus)
            {
                lblStatus.Text = "Running";
                lblStatus.BackColor = Color.Green;
                lblStatus.ForeColor = Color.White;
            }
            else
            {
                lblStatus.Text = "Stopped";
                lblStatus.BackColor = Color.Red;
                lblStatus.ForeColor = Color.White;
            }
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// The hide step runs in a continuation on a pool thread, so Invoke is needed to touch the
        /// controls.
        /// </summary>
        private void mShowAutoResumeNotification()
        {
            lblAutoResume.Visible = true;
            pnlMessage.Visible = true;
            lblAutoResume.Text = _BotName + " resumed automatically!";
            // Hide after 3 seconds automatically
            Task.Delay(3000).ContinueWith(_ =>
            {
                this.Invoke(new System.Action(() =>
                {
                    lblAutoResume.Visible = false;
                    pnlMessage.Visible = false;
                }));
            });
        }

        /// <summary>
        /// Shows the message, then enables or stops the service from the licence state. The service
        /// runs only when the licence is valid and has days left: for example, ValidLicense true
        /// with zero days left gives false, which stops the service and starts the revocation path.
        /// If no user is loaded, the cast to bool throws and the catch skips both steps.
        /// </summary>
        private void mShowLicenseNotification(string Message)
        {
            pnlMessage.Visible = true;
            lblAutoResume.Text = Message;
            lblAutoResume.Visible = true;
            try
            {
                bool isVaildLicense = (bool)licenseManager.BridaVioUser?.LicenseInfo.ValidLicense;
                bool hasDaysLeft = licenseManager.BridaVioUser.LicenseInfo.mGetDaysLeft() > 0;
                isVaildLicense &= hasDaysLeft;
                mStopAndDissableService(isVaildLicense);
                if (!hasDaysLeft)
                {
                    // When days have run out, the licence is revoked and the user must enter the
                    // vault password again for the revoked licence to be written into the user
                    // object.
                    TLicenseInfo vLicense = TBridaVioLicenseManager.mRevokeLicense(licenseManager.BridaVioUser);
                    if (vLicense != null)
                    {
                        string _password = TPasswordPrompt.Show("Please enter your password to access the user vault:");
                        if (!licenseManager.BridaVioUser.mUpdateLicense(_password, vLicense))
                        {
                            UI.MessageBox.Show("Invalid password application will shutdown", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            catch(Exception ex)
            {

            }
            Logger.mLog(Message);
            try
            {
                // Hide after 15 seconds automatically
                Task.Delay(15000).ContinueWith(_ =>
                {
                    this.Invoke(new System.Action(async () =>
                    {
                        lblAutoResume.Visible = false;
                        pnlMessage.Visible = false;
                    }));
                });
            }
            catch { }
        }

        /// <summary>
        /// Reads MaxAllowTradesPerDay from the controller, so this must only be called once
        /// _botCtrl is set.
        /// </summary>
        private void mShowTradeLimitNotification()
        {
            lblAutoResume.Text = _BotName + $" reached the maximum of {_botCtrl.MaxAllowTradesPerDay} trades for today.";
            lblAutoResume.Visible = true;
            pnlMessage.Visible = true;
            Logger.mLog(lblAutoResume.Text);
            try
            {
                // Hide after 10 seconds automatically
                Task.Delay(10000).ContinueWith(_ =>
                {
                    this.Invoke(new System.Action(async () =>
                    {
                        lblAutoResume.Visible = false;
                        pnlMessage.Visible = false;
                    }));
                });
            }
            catch { }
        }

        /// <summary>
        /// Every ten seconds, detects take-profit, stop-loss and manual closes, reconciles with the
        /// exchange on a cadence that depends on whether a position is open, and saves the tracker
        /// only when something changed. Tick runs on the UI thread and each await resumes there,
        /// which is why a plain bool can guard against overlap.
        /// </summary>
        private void mInitFutureTimer()
        {
            _futuresCheckTimer.Interval = 10000;
            // The handler is added with +=, and the other two init methods attach to the same
            // timer, so calling more than one of them would run several handlers on each tick.
            _futuresCheckTimer.Tick += async (s, e) =>
            {
                if (!mCanRunFutureAdvisory())
                {
                    return;
                }

                if (_futCheckRunning)
                {
                    // prevent overlapping runs
                    return;
                }

                // WaitAsync(0) returns false at once when another futures operation holds the
                // semaphore, so the tick is skipped rather than queued; these early returns happen
                // before the try, so the finally never releases a lock it did not take.
                if (!await _futuresOperationLock.WaitAsync(0))
                {
                    return;
                }
                
                _futCheckRunning = true;
                try
                {
                    if (_botCtrl == null ||
                        _botCtrl.FuturesTracker == null ||
                        _botCtrl.FuturesTracker.Positions == null)
                    {
                        MeldaNo.Logger.TLogger.mLog("[Futures] Timer skipped: tracker not initialized.");
                        return;
                    }

                    // The symbol is read from the text box directly because this code is still on
                    // the UI thread before the first await.
                    string symbol = txtCurrentSymbol.Text;
                    var futureFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");

                    bool trackerChanged = false;
                    bool closureChanged = false;

                    // 1) Always detect TP/SL/manual closure for locally open paper/live positions.
                    closureChanged = await _botCtrl.mCheckFuturesTpSlClosuresAsync();
                    // A detected closure also counts as a tracker change, so it is always saved
                    // even when the exchange sync is skipped.
                    trackerChanged |= closureChanged;

                    bool hasOpenPosition = _botCtrl.FuturesTracker.Positions.Any(p => p != null && p.IsOpen);

                    // 2) Reconcile with exchange:
                    // - every 30 seconds if there is an open position
                    // - every 2 minutes if local tracker is flat
                    var syncInterval = hasOpenPosition
                        ? TimeSpan.FromSeconds(30)
                        : TimeSpan.FromMinutes(2);

                    // The cadence follows the position state: with an open position, a sync 25 s
                    // after the last one is skipped and one after 31 s runs, while with a flat
                    // tracker the gap must reach 120 s.
                    if ((DateTime.UtcNow - _lastFuturesSyncUtc) >= syncInterval)
                    {
                        bool exchangeChanged = await _botCtrl
                            .SyncFuturesPositionsFromExchangeAsyncV2(symbol);

                        trackerChanged |= exchangeChanged;
                        // The time is stamped only after a sync attempt that did not throw, so a
                        // failing sync is tried again on the next tick.
                        _lastFuturesSyncUtc = DateTime.UtcNow;

                        Logger.mLog(
                            "[Futures] Position reconciliation completed. " +
                            $"Interval={syncInterval.TotalSeconds:F0}s, " +
                            $"OpenPosition={hasOpenPosition}, " +
                            $"Changed={exchangeChanged}.");
                    }

                    // 3) Save once only if something changed
                    if (trackerChanged)
                    {
                        _botCtrl.SafeSaveFuturesTracker(futureFile);
                    }
                    // 4) Refresh analytics only when a real closure was detected.
                    if (closureChanged)
                    {
                        // Trade details and charts reload only after a real closure; changes found
                        // only through exchange sync are saved but do not refresh the analytics.
                        await mLoadFutTradesDetails();
                        mRefreshFuturesAnalyticsCharts();
                    }
                }
                catch (Exception ex)
                {
                    MeldaNo.Logger.TLogger.mLog("[Futures] Scheduler Check error: " + ex);
                }
                finally
                {
                    _futCheckRunning = false;
                    _futuresOperationLock.Release();
                }
            };

            _futuresCheckTimer.Start();
        }
        /// <summary>
        /// Also ticks every ten seconds, but it syncs with the exchange on every tick, checks
        /// closures after the sync, saves unconditionally and reloads trade details each time, and
        /// it does not take the shared futures semaphore.
        /// </summary>
        private void mInitFutureTimerOld2()
        {
            _futuresCheckTimer.Interval = 10000;
            _futuresCheckTimer.Tick += async (s, e) =>
            {

                if (!mCanRunFutureAdvisory())
                {
                    return;
                }

                if (_futCheckRunning)
                {
                    // prevent overlapping runs
                    return;
                }

                _futCheckRunning = true;
                try
                {
                    if (_botCtrl == null ||
                        _botCtrl.FuturesTracker == null ||
                        _botCtrl.FuturesTracker.Positions == null)
                    {
                        MeldaNo.Logger.TLogger.mLog("[Futures] Timer skipped: tracker not initialized.");
                        return;
                    }

                    var futureFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                    // First: reconcile with Binance Futures (detects externally opened/closed positions)
                    await _botCtrl.SyncFuturesPositionsFromExchangeAsync(txtCurrentSymbol.Text);

                    // Then: check live TP/SL of tracked positions
                    await _botCtrl.mCheckFuturesTpSlClosuresAsync();
                    // Save any updates
                    _botCtrl.SafeSaveFuturesTracker(futureFile);
                    await mLoadFutTradesDetails();
                }
                catch (Exception ex)
                {
                    MeldaNo.Logger.TLogger.mLog("[Futures] Scheduler Check error: " + ex);
                }
                finally
                {
                    _futCheckRunning = false;
                }
            };

            _futuresCheckTimer.Start();
        }

        /// <summary>
        /// Syncs with the exchange only while the tracker holds no positions, then checks closures,
        /// saves through the tracker itself and reloads trade details, without the null checks of
        /// the other timer versions.
        /// </summary>
        private void mInitFutureTimerOld()
        {
            _futuresCheckTimer.Interval = 10000;
            _futuresCheckTimer.Tick += async (s, e) =>
            {

                if (!mCanRunFutureAdvisory())
                {
                    return;
                }

                if (_futCheckRunning)
                {
                    // prevent overlapping runs
                    return;
                }

                _futCheckRunning = true;
                try
                {
                    if (_botCtrl.FuturesTracker.Positions.Count == 0)
                    {
                        // First: reconcile with Binance Futures (detects externally opened/closed positions)
                        await _botCtrl.SyncFuturesPositionsFromExchangeAsync(txtCurrentSymbol.Text);
                    }
                    // Then: check live TP/SL of tracked positions
                    await _botCtrl.mCheckFuturesTpSlClosuresAsync();
                    // Save any updates
                    var futureFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_positions.json");
                    _botCtrl.FuturesTracker.mSavePositionsToFile(futureFile);
                    await mLoadFutTradesDetails();
                }
                catch (Exception ex)
                {
                    MeldaNo.Logger.TLogger.mLog("[Futures] Scheduler Check error: " + ex);
                }
                finally
                {
                    _futCheckRunning = false;
                }
            };

            _futuresCheckTimer.Start();
        }

        /// <summary>
        /// Stops any running schedule first so that a restart never leaves two sets of timers. Both
        /// periods are whole seconds taken from the numeric controls, and a due time of zero fires
        /// both callbacks at once; for example, an advisory interval of 60 gives a tick now and
        /// then every 60 seconds.
        /// </summary>
        public void StartAdvisorSchedule(TimeSpan? interval = null)
        {
            StopAdvisorSchedule();
            _enableAdvisorySchedule = true;
            int iInterVal = (int)nupAdvisorInterval.Value;
            _advisorInterval = TimeSpan.FromSeconds(iInterVal);
            iInterVal = (int)nupReportTime.Value;
            _advisorReportingInterval = TimeSpan.FromSeconds(iInterVal);

            // A period of zero makes a threading timer fire once only, so a control value of 0
            // runs that task a single time.
            _advisorTimer = new System.Threading.Timer(async _ => await AdvisorTickSafeAsync(), null, TimeSpan.Zero, _advisorInterval);
            _advisorReportingTimer = new System.Threading.Timer(async _ => await AdvisorReportTickSafeAsync(), null, TimeSpan.Zero, _advisorReportingInterval);
            btnFutureSchedule.Text = "Stop Scheduler";
        }

        /// <summary>
        /// Change stops future callbacks before Dispose, but a callback already running on a pool
        /// thread can still finish after this returns.
        /// </summary>
        public void StopAdvisorSchedule()
        {
            try
            {
                _enableAdvisorySchedule = false;
                _advisorTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _advisorTimer?.Dispose();
                _advisorTimer = null;
                _advisorReportingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _advisorReportingTimer?.Dispose();
                _advisorReportingTimer = null;
                btnFutureSchedule.Text = "Start Scheduler";
            }
            catch { }
        }
        /// <summary>
        /// Timer callbacks arrive on pool threads, so the flag is tested again inside the lock to
        /// make test-and-set atomic; the first read is only a fast exit. For example, with a 10 s
        /// interval and a 25 s tick, the callbacks at 10 s and 20 s return at once.
        /// </summary>
        private async Task AdvisorTickSafeAsync()
        {
            if (_advisorRunning) return;
            lock (_advisorLock)
            {
                if (_advisorRunning) return;
                _advisorRunning = true;
            }
            try
            {
                await mAnalyseSymb();
            }
            catch (Exception ex)
            {
                Logger.mLog("Advisor tick error : " + ex.Message);
            }
            finally
            {
                _advisorRunning = false;
            }
        }
        /// <summary>
        /// Uses its own flag with the shared lock, so a report can run alongside an advisory tick
        /// but never alongside another report.
        /// </summary>
        private async Task AdvisorReportTickSafeAsync()
        {
            if (_advisorReportRunning) return;
            lock (_advisorLock)
            {
                if (_advisorReportRunning) return;
                _advisorReportRunning = true;
            }
            try
            {
                await AdvisorReportTick();
            }
            catch (Exception ex)
            {
                Logger.mLog("Advisor Reporting tick error : " + ex.Message);
            }
            finally
            {
                _advisorReportRunning = false;
            }
        }


        /// <summary>
        /// Timer threads cannot read controls, so Control.Invoke runs GetAdvisorySettings on the UI
        /// thread and blocks until it returns; Invoke returns object, hence the cast back to the
        /// tuple.
        /// </summary>
        private (string symbol, string timeFrame, decimal ConfThreshold, int MinAgree, decimal Horizon,
            decimal minMove, TAdvisoryModelType AdvisoryModelType, bool UseHigherTFConfirmation, bool UseV3SignalDriven) ReadAdvisorInputsThreadSafe()
        {
            if (InvokeRequired)
            {
                return ((string symbol, string timeFrame, decimal ConfThreshold, int MinAgree, decimal Horizon,
            decimal minMove, TAdvisoryModelType AdvisoryModelType, bool UseHigherTFConfirmation, bool UseV3SignalDriven))Invoke(new Func<(string, string, decimal, int, decimal, decimal, TAdvisoryModelType, bool, bool)>(GetAdvisorySettings));
            }
            return GetAdvisorySettings();
        }

        private (string symbol, string timeFrame, decimal ConfThreshold, decimal MinAgree, decimal Horizon, decimal minMove,
            decimal minConfidence, TAdvisoryModelType AdvisoryModelType) ReadAdvisorInputsThreadSafeOld()
        {
            if (InvokeRequired)
            {
                return new Func<(string, string, decimal, decimal, decimal, decimal, decimal, TAdvisoryModelType)>(GetPositionSettings).Invoke();
            }
            return GetPositionSettings();
        }

        /// <summary>
        /// Returns the report interval and the trimmed symbol, or an empty symbol when the box is
        /// blank, marshalling through Invoke when called off the UI thread.
        /// </summary>
        private (string symbol, decimal interval) ReadReportInterval()
        {
            Func<(string symbol, decimal interval)> act = () =>
            {
                decimal iInterval = nupReportTime.Value;
                var symbol = !string.IsNullOrWhiteSpace(txtCurrentSymbol.Text) ? txtCurrentSymbol.Text.Trim() : string.Empty;
                var timeframe = cboFutureTF?.SelectedItem?.ToString() ?? string.Empty; ;
                return (symbol, iInterval);
            };
            if (InvokeRequired)
            {
                return ((string sybol, decimal interval))Invoke(act);
            }
            return act();
        }

        /// <summary>
        /// Builds the summary text in a fixed order: window, overall totals, exchange-executed
        /// totals, per-direction lines when any exist, then each confidence bucket with its
        /// optional direction breakdown. Each line is also logged, then the text is e-mailed to the
        /// user and returned. Accuracy uses N2, so a value of 70 prints as 70.00%.
        /// </summary>
        private async Task<string> mAdvisorySummaryEmailTemplate(TAdvisorySignalTracker.TAdvisorySummary vAdvSummary)
        {
            Logger.mLog(string.Format("[AdvisorSummary] Window: {0:u} - {1:u}", vAdvSummary.From, vAdvSummary.To));
            Logger.mLog(string.Format(
                "  Total: {0}, Wins: {1}, Losses: {2}, Pending: {3}, Expired: {4}, Accuracy: {5:N2}%",
                vAdvSummary.TotalSignals,
                vAdvSummary.Wins,
                vAdvSummary.Losses,
                vAdvSummary.Pending,
                vAdvSummary.Expired,
                vAdvSummary.OverallAccuracyPct
            ));
            Logger.mLog(string.Format(
                "  Total Executed On Binance: {0}, Wins: {1}, Losses: {2}, Unknown: {3}, Accuracy: {4:N2}%",
                vAdvSummary.TotalSignalsBin,
                vAdvSummary.WinsBin,
                vAdvSummary.LossesBin,
                vAdvSummary.UnknownBin,
                vAdvSummary.OverallAccuracyBinPct
            ));

            string sSubject = "Advisory Future Summary Report ";
            // The "u" format writes the window bounds in universal sortable form with a trailing
            // Z.
            string sBodyEmail = string.Format(" Window Evaluation : {0:u} - {1:u}\r\n", vAdvSummary.From, vAdvSummary.To);
            sBodyEmail += string.Format(" Total: {0}, Wins: {1}, Losses: {2}, Pending: {3}, Expired: {4}, Accuracy: {5:N2}%\r\n",
                vAdvSummary.TotalSignals, vAdvSummary.Wins, vAdvSummary.Losses, vAdvSummary.Pending, vAdvSummary.Expired, vAdvSummary.OverallAccuracyPct);
            sBodyEmail += string.Format(" Total Executed on Binance: {0}, Wins: {1}, Losses: {2}, Unknown: {3}, Accuracy: {4:N2}%\r\n",
                vAdvSummary.TotalSignalsBin, vAdvSummary.WinsBin, vAdvSummary.LossesBin, vAdvSummary.UnknownBin, vAdvSummary.OverallAccuracyBinPct);
            // Show Direction aggregates if available
            if (vAdvSummary.Directions != null && vAdvSummary.Directions.Count > 0)
            {
                sBodyEmail += string.Format("\r\nSummary by Direction:\r\n");
                foreach (var d in vAdvSummary.Directions)
                {
                    sBodyEmail += string.Format("  Direction {0}: Total={1}, Wins={2}, Losses={3}, Pending={4}, Expired={5}, Acc={6:N2}%\r\n",
                        d.Direction, d.TotalSignals, d.Wins, d.Losses, d.Pending, d.Expired, d.AccuracyPct);
                    Logger.mLog(string.Format(
                        "    Dir={0}: Total={1}, Wins={2}, Losses={3}, Pending={4}, Expired={5}, Acc={6:N2}%",
                        d.Direction, d.TotalSignals, d.Wins, d.Losses, d.Pending, d.Expired, d.AccuracyPct));
                }
            }


            sBodyEmail += string.Format("\r\nSummary Detail for Confidence Buckets:\r\n");
            foreach (var b in vAdvSummary.Buckets)
            {
                sBodyEmail += string.Format("  Confidence {0}-{1}: Total={2}, Wins={3}, Losses={4}, Acc={5:N2}%\r\n",
                    b.MinConfidence, b.MaxConfidence, b.TotalSignals, b.Wins, b.Losses, b.AccuracyPct);
                Logger.mLog(string.Format(
                    "  Conf {0}-{1}: Total={2}, Wins={3}, Losses={4}, Acc={5:N2}%",
                    b.MinConfidence, b.MaxConfidence, b.TotalSignals, b.Wins, b.Losses, b.AccuracyPct));

                // Show aggregated direction stats under each confidence bucket (if present)
                if (b.DirectionStats != null && b.DirectionStats.Count > 0)
                {
                    sBodyEmail += string.Format("    By Direction:\r\n");
                    foreach (var dv in b.DirectionStats)
                    {
                        sBodyEmail += string.Format("      {0}: Total={1}, Wins={2}, Losses={3}, Acc={4:N2}%\r\n",
                            dv.Direction, dv.TotalSignals, dv.Wins, dv.Losses, dv.AccuracyPct);
                        Logger.mLog(string.Format("    Dir={0}: Total={1}, Wins={2}, Losses={3}, Acc={4:N2}%",
                            dv.Direction, dv.TotalSignals, dv.Wins, dv.Losses, dv.AccuracyPct));
                    }
                }
            }

            string body = sBodyEmail;
            body += $"Timestamp: {vAdvSummary.TimeStamp:yyyy-MM-dd HH:mm:ss}";
            // The body is returned only after the send completes, and an exception from the send
            // propagates to the caller instead of returning the text.
            await TMailService.mSendEmailAlert(licenseManager, sSubject, body, licenseManager.BridaVioUser.UserEmail);

            return body;
        }
    }
}
