using System.Collections.Generic;
using System.Windows.Forms;
using MeldaNo.Logger;
using MeldaNo.UI;
using Xunit;

namespace BridaVio.Tests.Logger
{
    // Every part logs through TLogger: a line reaches the attached list box and the external
    // handler that BridaVio Futures sets to feed its log service.
    public class TLoggerTests
    {
        [Fact]
        public void LoggedLineReachesListBoxAndExternalHandler()
        {
            var received = new List<string>();
            using (var listBox = new ListBox())
            {
                TLogger.mInitialize(new WinFormsListBoxAdapter(listBox));
                TLogger.mSetExternalLogHandler(received.Add);
                try
                {
                    TLogger.mLog("cycle started");
                    Assert.Equal(new[] { "cycle started" }, received);
                    Assert.EndsWith(" cycle started", (string)listBox.Items[listBox.Items.Count - 1]);
                }
                finally
                {
                    TLogger.mSetExternalLogHandler(null);
                    TLogger.mInitialize(null);
                }
            }
        }
    }
}
