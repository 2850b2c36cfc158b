/*
 * Builds a fixed page with a title label and a version label. The version text is filled in once,
 * in the constructor.
 */
using System.Windows.Forms;
using BridaVio.Futures.UI.Shell;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>The program's name and version.</summary>
    public class AboutScreen : ScreenBase
    {
        private readonly Label lblTitle = new Label { AutoSize = true, Location = new System.Drawing.Point(24, 14), Tag = "title", Text = "BridaVio Futures" };
        private readonly Label lblVersion = new Label { AutoSize = true, Location = new System.Drawing.Point(24, 46), Tag = "secondary" };
        public override string Title { get { return "About"; } }
        public AboutScreen()
        {
            // The version is read from the metadata of the assembly that defines Program.
            lblVersion.Text = "Version " + typeof(Program).Assembly.GetName().Version;
            Controls.Add(lblTitle);
            Controls.Add(lblVersion);
        }
    }
}
