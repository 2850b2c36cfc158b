using System.Linq;
using System.Windows.Forms;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.GallaVia
{
    public class MlCompareFormTests
    {
        // The form's top-docked strips run down from the title bar (54 high) to the controls
        // strip (64) and the metric cards (140), with the grid below them.
        [Fact]
        public void TopStrips_RunTitleThenControlsThenCards()
        {
            using (var scorer = new TFuturesLogitScorer("no-such-model.zip"))
            using (var form = new TFrmMlCompareActualVsModel(scorer))
            {
                form.PerformLayout();
                var heights = form.Controls.Cast<Control>().Where(c => c.Dock == DockStyle.Top).OrderBy(c => c.Top).Select(c => c.Height);
                Assert.Equal(new[] { 54, 64, 140 }, heights);
            }
        }
    }
}
