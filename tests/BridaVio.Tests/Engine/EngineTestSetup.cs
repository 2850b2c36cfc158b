using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BridaVioNetLibrary;
using GallaVia;
using Xunit;

namespace BridaVio.Tests.Engine
{
    // The engine tests share the process-wide exchange folder variable and the working folder,
    // so they run one at a time.
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection { }

    /// <summary>
    /// A local exchange folder for the Binance stand-in (stubs/Binance.Net): BTCUSDT with one-minute
    /// candles up to now, and a funded account. MoveTo adds a candle at the current time.
    /// </summary>
    internal sealed class TestExchange : IDisposable
    {
        public const string Symbol = "BTCUSDT";
        private readonly string _previousDir;
        private readonly string _previousCwd;
        private readonly List<string> _rows = new List<string>();
        private DateTime _lastOpen;

        public string Folder { get; }

        public TestExchange(decimal price, int minutes = 120)
        {
            Folder = Path.Combine(Path.GetTempPath(), "bridavio-engine-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "klines"));
            File.WriteAllText(Path.Combine(Folder, "symbols.json"),
                "[{\"Symbol\":\"BTCUSDT\",\"StepSize\":0.0001,\"MinQuantity\":0.0001,\"TickSize\":0.01,\"MinNotional\":5}]");
            File.WriteAllText(Path.Combine(Folder, "state.json"),
                "{\"FuturesWalletBalance\":10000,\"SpotBalances\":{\"USDT\":{\"Free\":10000,\"Locked\":0}}}");

            DateTime start = DateTime.UtcNow.AddMinutes(-minutes);
            start = new DateTime(start.Ticks - start.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            for (int i = 0; i < minutes; i++)
                Add(start.AddMinutes(i), price, price);

            _previousDir = Environment.GetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR");
            Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", Folder);
            // The engine keeps its level and trade files in the working folder.
            _previousCwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Folder);
        }

        /// <summary>Adds a candle that opened just now, running from the last close to price.</summary>
        public void MoveTo(decimal price)
        {
            DateTime open = DateTime.UtcNow.AddSeconds(-1);
            if (open <= _lastOpen) open = _lastOpen.AddMilliseconds(1);
            Add(open, Last, price);
        }

        public decimal Last { get; private set; }

        private void Add(DateTime open, decimal from, decimal to)
        {
            decimal high = Math.Max(from, to), low = Math.Min(from, to);
            _rows.Add(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ss.fffZ},{1},{2},{3},{4},10",
                open, from, high, low, to));
            _lastOpen = open;
            Last = to;
            File.WriteAllText(Path.Combine(Folder, "klines", Symbol + "_1m.csv"),
                "OpenTime,Open,High,Low,Close,Volume\n" + string.Join("\n", _rows) + "\n", Encoding.ASCII);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousCwd);
            Environment.SetEnvironmentVariable("BRIDAVIO_EXCHANGE_DIR", _previousDir);
        }
    }

    internal static class EngineTestSetup
    {
        /// <summary>
        /// The controller as the program builds it after its gates: a licence manager holding a user
        /// whose Binance keys are DPAPI-protected. Mail goes to a closed local port, so alerts fail
        /// and are only logged.
        /// </summary>
        public static TBotController NewBot()
        {
            string Protect(string v) => Convert.ToBase64String(TDpapiHelper.mProtect(v));
            var licence = new TLicenseInfo("1.0", Environment.MachineName, DateTime.UtcNow, "trader@localhost", DateTime.UtcNow, false, "", "Trial", 0);
            var user = new TBridaVioUser("trader@localhost", licence, Protect("test-key"), Protect("test-secret"), Protect("pwd"));
            var manager = new TBridaVioLicenseManager(null, null, null, "localhost", 1, "", "", "bot@localhost", "",
                "localhost", 1, false, "", "", "localhost", "", "", "localhost", "", "", "", 0, 0, 0, 0, 7, 0, user);
            return new TBotController(manager);
        }
    }
}
