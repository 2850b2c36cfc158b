using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BridaVio.Futures.UI.Controls;

namespace BridaVio.Futures.UI.Shell
{
    /// <summary>The strip under the status rail that warns while Auto Execute trades real funds.</summary>
    public class NoticeStrip : ThemedControl
    {
        private bool _on;

        public NoticeStrip()
        {
            Height = 24;
            Visible = false;
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoExecuteOn
        {
            get { return _on; }
            set { _on = value; Visible = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(P.NegativeBg);
            DrawTextLeft(g, "\uEA18", Theme.Theme.Fonts.GlyphSmall, P.Negative, new Rectangle(12, 0, 16, Height));
            DrawTextLeft(g, "Auto Execute is ON — the bot places orders on real funds.", Theme.Theme.Fonts.BodySemibold,
                         P.Negative, new Rectangle(32, 0, Width - 40, Height));
        }
    }
}
