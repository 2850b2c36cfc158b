/*
 * The suite's logger. mLog stamps a line with the local time, writes it to Trace (FrmCrypro
 * sends Trace to its rolling log file) and hands it to the list box attached with mInitialize and
 * to the external handler set with mSetExternalLogHandler (BridaVio Futures forwards engine lines
 * to its log service so). mSaveLog writes the attached list box's lines to a file.
 */
using System;
using System.Diagnostics;
using MeldaNo.UI;

namespace MeldaNo.Logger
{
    public static class TLogger
    {
        private const int MaxListItems = 5000;
        private static IListBoxAdapter _listBox;
        private static Action<string> _externalHandler;

        public static void mInitialize(IListBoxAdapter vlistBox)
        {
            _listBox = vlistBox;
        }

        public static void mSetExternalLogHandler(Action<string> vhandler)
        {
            _externalHandler = vhandler;
        }

        public static void mLog(string vmessage)
        {
            string lline = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + vmessage;
            Trace.WriteLine(lline);

            var lhandler = _externalHandler;
            if (lhandler != null)
            {
                try { lhandler(vmessage); } catch { }
            }

            var lbox = _listBox;
            if (lbox == null || lbox.IsDisposed) return;
            try
            {
                lbox.Invoke(() =>
                {
                    lbox.AddItem(lline);
                    while (lbox.Count > MaxListItems) lbox.RemoveAt(0);
                    lbox.SetTopIndex(lbox.Count - 1);
                });
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        public static void mSaveLog(string vfilePath)
        {
            var lbox = _listBox;
            if (lbox != null && !lbox.IsDisposed) lbox.Invoke(() => lbox.Save(vfilePath));
        }
    }
}
