/*
 * Decides at startup whether the app may proceed. RefreshBoundState sets
 * TFirstRunBootstrap.Bounded, which EnsureMandatoryUser reads, so the gate's result depends on
 * that flag being set first. Unbound installs go through a first-user flow of up to four Quick
 * Start attempts and end in RestartRequired or ExitApplication. Bound installs run Quick Start
 * once and continue only if a user then exists. Progress is appended to RenlevexStartup.log beside
 * the executable.
 */
using System;
using System.Windows.Forms;
using BridaVio;

namespace BridaVio.Futures.Integration.RuntimeHost
{
    /// <summary>
    /// Contains startup policy decisions that consume the externally supplied
    /// licence-manager object.
    /// </summary>
    public static class RenlevexStartupGate
    {
        /// <summary>
        /// Caps the first-user loop, and the prompts show it as "Attempt n of 4".
        /// </summary>
        private const int MaxUserCreationAttempts = 4;

        public static bool RefreshBoundState()
        {
            try
            {
                var bounded = TFirstRunBootstrap.mCheckIfBounded(TBridaVioLicenseManager.mGetClientConfigVault());
                TFirstRunBootstrap.Bounded = bounded;
                WriteStartupLog("Binding state: " + (bounded ? "BOUNDED" : "NOT BOUNDED"));
                return bounded;
            }
            catch (Exception ex)
            {
                // Any failure counts as not bound, which sends a later EnsureMandatoryUser into
                // the first-user flow.
                TFirstRunBootstrap.Bounded = false;
                WriteStartupLog("Binding-state check failed: " + ex);
                return false;
            }
        }

        public static RenlevexStartupGateResult EnsureMandatoryUser(TBridaVioLicenseManager licenseManager)
        {
            if (licenseManager == null) throw new ArgumentNullException(nameof(licenseManager));

            if (!TFirstRunBootstrap.Bounded)
                return RunFirstUserCreationFlow(licenseManager);

            try
            {
                TQuickStartForm.ShowOnFirstLaunch(null, licenseManager);
            }
            catch (Exception ex)
            {
                // On a bound install a Quick Start failure is fatal, with no retry.
                WriteStartupLog("Quick Start failed on bounded startup: " + ex);
                MessageBox.Show(
                    "The Quick Start process could not be completed.\r\n\r\n" + ex.Message,
                    "BridaVio Startup",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return RenlevexStartupGateResult.ExitApplication;
            }

            // Checked after Quick Start, so a user created there counts.
            if (licenseManager.BridaVioUser == null)
            {
                MessageBox.Show(
                    "No BridaVio user is available for this installation.\r\n\r\nThe application cannot continue.",
                    "License Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                WriteStartupLog("Startup blocked: bounded installation has no BridaVio user.");
                return RenlevexStartupGateResult.ExitApplication;
            }

            return RenlevexStartupGateResult.Continue;
        }

        private static RenlevexStartupGateResult RunFirstUserCreationFlow(
            TBridaVioLicenseManager licenseManager)
        {
            var attempts = 0;

            // The loop ends as soon as a user exists or after the fourth attempt. If a user
            // already exists on entry, no prompt is shown and the method goes straight to
            // RestartRequired.
            while (licenseManager.BridaVioUser == null && attempts < MaxUserCreationAttempts)
            {
                attempts++;

                MessageBox.Show(
                    "It's required to create a user before using the application.\r\n\r\n" +
                    "In the next screen click the New User button.\r\n\r\n" +
                    "Attempt " + attempts + " of " + MaxUserCreationAttempts + ".",
                    "License Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                try
                {
                    TQuickStartForm.ShowOnFirstLaunch(null, licenseManager);
                }
                catch (Exception ex)
                {
                    // A failed attempt still counts toward the limit, and the loop carries on.
                    WriteStartupLog("Quick Start first-user attempt " + attempts + " failed: " + ex);
                    MessageBox.Show(
                        "The user-creation screen could not be completed.\r\n\r\n" + ex.Message,
                        "License Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }

                // Warns after every attempt that left no user, including the last one before the
                // closing message.
                if (licenseManager.BridaVioUser == null)
                {
                    MessageBox.Show(
                        "It's required to create a user before using the application.",
                        "License Manager",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }

            if (licenseManager.BridaVioUser == null)
            {
                WriteStartupLog("Startup aborted: no user after " +
                                MaxUserCreationAttempts + " attempts.");
                MessageBox.Show(
                    "The application will close. Too many attempts were made without creating a user.",
                    "License Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return RenlevexStartupGateResult.ExitApplication;
            }

            // Even a successful creation returns RestartRequired, never Continue.
            WriteStartupLog("New user created. Restart required before normal startup.");
            MessageBox.Show(
                "A new user was created successfully.\r\n\r\n" +
                "The application will now close.\r\n\r\n" +
                "Please restart the application and request a new license.",
                "License Manager",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return RenlevexStartupGateResult.RestartRequired;
        }

        private static void WriteStartupLog(string message)
        {
            try
            {
                // Uses a round-trip ("o") UTC timestamp. Write errors are swallowed so that
                // logging never stops startup.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenlevexStartup.log"),
                    DateTime.UtcNow.ToString("o") + " [StartupGate] " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
