/*
 * Starts the Windows Forms application. It first asks the licence store for a binding result and
 * records it in TFirstRunBootstrap.Bounded. It then hooks a UI-thread exception handler and runs
 * FrmCrypro. A failure during the binding check is appended to kpverror.log but does not stop
 * start-up, so the form always opens; in that case Bounded keeps whatever value it already had.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Diagnostics;


namespace GallaVia
{
    static class Program
    {
        /// <summary>
        /// Windows Forms controls and common dialogs need a single-threaded apartment, so Main must
        /// run as STA.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {

                var store = TBridaVioLicenseManager.mGetClientConfigVault();
                bool bound = TFirstRunBootstrap.mCheckIfBounded(store);


                if (!bound)
                {

                    TFirstRunBootstrap.Bounded = false;
                }
                else
                {
                    TFirstRunBootstrap.Bounded = true;
                }

            }
            catch (System.Exception ex)
            {
                // The relative name resolves against the process's current directory, which is not
                // necessarily the executable's folder.
                string file = "kpverror.log";

                File.AppendAllText(file, $"{DateTime.UtcNow} {ex}{Environment.NewLine}");
                // DO NOT exit here
            }

            // 2) AFTER Bounded is known, install crash handlers
            //    (so exceptions can display/log AFTER you know bound or not)
            Application.ThreadException += (s, e) =>
            {
                // DO NOT Environment.Exit
                ShowAndLog(e.Exception);
            };

            // 3) Start normal WinForms UI ALWAYS
            Application.EnableVisualStyles();
            // Must run before any control is created, which is why it comes before the form is
            // constructed in Run.
            Application.SetCompatibleTextRenderingDefault(true);
            Application.Run(new FrmCrypro());
        }

        /// <summary>
        /// Logs first and then shows the full exception text. A failure while logging is swallowed
        /// so the message box still appears. Only UI-thread exceptions routed through
        /// Application.ThreadException arrive here.
        /// </summary>
        private static void ShowAndLog(Exception ex)
        {
            try
            {
                string file = "kpverror.log";
                System.IO.File.AppendAllText(file, $"{DateTime.UtcNow} {ex}{Environment.NewLine}");
            }
            catch { }

            // show something minimal:
            MessageBox.Show(ex?.ToString() ?? "Unknown error", "Error");
        }
        static bool IsDebugging()
        {
            try
            {
                if (System.Diagnostics.Debugger.IsAttached)
                    return true;

                var proc = System.Diagnostics.Process.GetCurrentProcess();
                return proc.MainWindowTitle.Contains("devenv");
            }
            catch
            {
                return false;
            }
        }

    }

}
