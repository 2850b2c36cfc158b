/*
 * Computes two Monte Carlo runs whose win rate is 1 or 0, so each result can be worked out by
 * hand, and converts a two-card vCard file to CSV to check its rows and field order.
 */
using System.IO;
using System.Threading.Tasks;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.Engine
{
    public class MonteCarloAndVCardTests
    {
        // With a certain win or a certain loss the simulation's days, total and drawdown
        // follow from the setting alone.
        [Fact]
        public async Task MonteCarlo_TotalsAndDrawdownFollowTheSetting()
        {
            // Each win nets 10 - 1 = 9, two a day is 18, three days is 54; with no losing trades
            // every day is profitable and the drawdown stays 0.
            var setting = new TMonteCarloSetting { DaysToSimulate = 3, TradesPerDay = 2, ProfitPerWin = 10, LossPerLoss = 4, feePerTrade = 1, WinRate = 1.0 };
            var wins = await new TMonteCarloTrade(setting).mCompute();
            Assert.Equal((3, 0, 54.0, 0.0), (wins.ProfitableDays, wins.LossDays, wins.TotalProfit, wins.MaxDrawDown));

            setting.WinRate = 0.0;
            var losses = await new TMonteCarloTrade(setting).mCompute();
            // Each loss costs 4 + 1 = 5, two a day is 10, three days is -30; the balance only
            // falls, so the drawdown is the full 30.
            Assert.Equal((0, 3, -30.0, 30.0), (losses.ProfitableDays, losses.LossDays, losses.TotalProfit, losses.MaxDrawDown));
        }

        // Each card becomes one quoted row; a missing field stays empty.
        [Fact]
        public void VCardConvert_WritesOneRowPerCard()
        {
            // A GUID-named temp folder keeps the input and output files apart from other runs.
            string dir = Path.Combine(Path.GetTempPath(), "bridavio-vcard-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string vcf = Path.Combine(dir, "in.vcf"), csv = Path.Combine(dir, "out.csv");
            // The first card has every field; the second has only a name.
            File.WriteAllText(vcf,
                "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann Lee\r\nEMAIL;TYPE=work:ann@example.org\r\nTEL;TYPE=cell:+45 1234\r\nORG:Acme;Sales\r\nEND:VCARD\r\n" +
                "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Bo Berg\r\nEND:VCARD\r\n");

            TVCardConvert.mConvert(vcf, csv);

            // A fixed header comes first, then one row per card with every value quoted. Only the
            // first part of ORG, "Acme", is kept, and the TYPE parameters do not appear in the
            // values. The missing fields on the second card become empty quoted strings.
            Assert.Equal(new[]
            {
                "Full Name,Email,Phone,Organization",
                "\"Ann Lee\",\"ann@example.org\",\"+45 1234\",\"Acme\"",
                "\"Bo Berg\",\"\",\"\",\"\"",
            }, File.ReadAllLines(csv));
        }
    }
}
