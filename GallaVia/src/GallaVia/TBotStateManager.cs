/*
 * Persists the bot's running settings as a ten-line text file beside the executable, and its
 * trigger levels as indented JSON files in the working directory. It also supplies default levels,
 * shared level and statistics types, a cost-averaging accumulator and a license file installer.
 * mSaveActualState reads the state through mLoadRunningState and writes it back through
 * mSaveRunningState, so the writer's line order and the reader's indexes must stay in step. Level
 * loaders return empty objects when their file is absent, so a first run starts from nothing
 * instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Binance.Net.Interfaces;
using MeldaNo.Logger;

namespace GallaVia
{
    public static class TBotStateManager
    {
        /// <summary>
        /// Resolved from the application base directory, unlike the level files, whose bare names
        /// follow the current working directory.
        /// </summary>
        private static string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kpvbotstate.txt");

        /// <summary>
        /// Writes one value per line in a fixed order that mLoadRunningState reads by index, so new
        /// fields must be appended at the end to keep older files readable. Numbers and the date
        /// are written as current-culture text, which the loader parses with the same culture. The
        /// whole file is replaced on each call.
        /// </summary>
        public static void mSaveRunningState(bool isRunning, string currentSymbol, decimal PositionSizeUsd, int MaxAllowTradesPerDay, decimal MaxCash, DateTime TradeStartDate, decimal buyThreshold, decimal sellThreshold, string licensekey, string emailAdvisory)
        {
            var lines = new List<string>
            {
                isRunning ? "1" : "0",
                currentSymbol ?? "",
                (PositionSizeUsd.ToString()) ?? "0",
                (MaxAllowTradesPerDay.ToString()) ?? "0",
                (MaxCash.ToString()) ?? "0",
                (TradeStartDate.ToString() ?? DateTime.UtcNow.Date.ToString()),
                (buyThreshold.ToString() ?? "75"),
                (sellThreshold.ToString() ?? "25"),
                (licensekey ?? string.Empty),
                (emailAdvisory ?? string.Empty),
            };

            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Read-modify-write: loads the current state, changes the running flag and optionally the
        /// license key, and saves all ten values again.
        /// </summary>
        public static void mSaveActualState(string vNewLicenseKey, bool vNewStatus)
        {
            string vSymbol = "";
            decimal vMaxAllowTradesPerDay = 0;
            int vMaxCash = 0;
            decimal vPositionSizeUsd = 5000;
            DateTime vTradeStartDate = DateTime.UtcNow.Date;
            decimal vBuyThreshold = 75;
            decimal vSellThreshold = 25;
            string vcurrentlicensedKey = String.Empty;
            string vemailAdvisory = String.Empty;

            var vBotState = mLoadRunningState();

            vSymbol = vBotState.currentSymbol;
            vMaxAllowTradesPerDay = vBotState.PositionSizeUsd;
            vMaxCash = vBotState.MaxAllowTradesPerDay;
            vPositionSizeUsd = vBotState.MaxCash;
            vTradeStartDate = vBotState.TradeStartDate;
            vBuyThreshold = vBotState.buyThreshold;
            vSellThreshold = vBotState.sellThreshold;
            vcurrentlicensedKey = vBotState.licensekey;
            vemailAdvisory = vBotState.emailAdvisory;

            bool vIsrunning = vNewStatus;
            // Only a null key keeps the stored one; an empty string overwrites it with an empty
            // key.
            vcurrentlicensedKey = (vNewLicenseKey ?? vcurrentlicensedKey);

            mSaveRunningState(vIsrunning, vSymbol, vMaxAllowTradesPerDay, vMaxCash, vPositionSizeUsd, vTradeStartDate, vBuyThreshold, vSellThreshold, vcurrentlicensedKey, vemailAdvisory);
        }

        /// <summary>
        /// Reads the file by line index. A missing or unparseable line keeps its local fallback, so
        /// a short or partly damaged file still loads.
        /// </summary>
        public static (bool isRunning, string currentSymbol, decimal PositionSizeUsd, int MaxAllowTradesPerDay, decimal MaxCash, DateTime TradeStartDate, decimal buyThreshold, decimal sellThreshold, string licensekey, string emailAdvisory) mLoadRunningState()
        {
            // With no file, the literal tuple is returned. Its values are separate from the
            // per-line fallbacks used when the file exists: for example, thresholds 64 and 61
            // instead of 75 and 25.
            if (!File.Exists(filePath))
            {
                // return defaults (isRunning=false, currentSymbol="BTCUSDT", PositionSizeUsd=0, MaxAllowTradesPerDay=20, MaxCash=1000)
                return (false, "BTCUSDT", 0, 20, 1000, DateTime.UtcNow.Date, 64, 61, "", ""); // defaults if no file...
            }

            var lines = File.ReadAllLines(filePath);

            // Running is true only when the first line is exactly "1" after trimming. Anything
            // else, including an empty file, reads as stopped.
            bool isRunning = lines.Length > 0 && lines[0].Trim() == "1";
            string currentSymbol = lines.Length > 1 ? lines[1].Trim() : string.Empty;
            decimal positionSizeUsd = 0;
            int maxAllowTradesPerDay = 0;
            decimal maxCash = 0;
            DateTime tradeStartDate = DateTime.UtcNow.Date;
            decimal buyThresholdPercent = 75;
            decimal sellThresholdPercent = 25;
            string licensekey = string.Empty;
            string emailAdvisory = string.Empty;

            // Parse values if available
            if (lines.Length > 2 && decimal.TryParse(lines[2].Trim(), out var dSize))
                positionSizeUsd = dSize;

            if (lines.Length > 3 && int.TryParse(lines[3].Trim(), out var maxAllowed))
                maxAllowTradesPerDay = maxAllowed;

            if (lines.Length > 4 && decimal.TryParse(lines[4].Trim(), out var dMaxCash))
                maxCash = dMaxCash;

            // The date round-trips through DateTime.ToString and TryParse. If parsing fails,
            // today's UTC date is used.
            if (lines.Length > 5 && DateTime.TryParse(lines[5].Trim(), out var tradeDate))
                tradeStartDate = tradeDate;

            if (lines.Length > 6 && decimal.TryParse(lines[6].Trim(), out var buyTreshold))
                buyThresholdPercent = buyTreshold;

            if (lines.Length > 7 && decimal.TryParse(lines[7].Trim(), out var sellTreshold))
                sellThresholdPercent = sellTreshold;

            // License key and advisory email are taken as trimmed raw text, with no checks.
            if (lines.Length > 8)
                licensekey = lines[8].Trim();

            if (lines.Length > 9)
                emailAdvisory = lines[9].Trim();

            return (isRunning, currentSymbol, positionSizeUsd, maxAllowTradesPerDay, maxCash, tradeStartDate, buyThresholdPercent, sellThresholdPercent, licensekey, emailAdvisory);
        }
    }

    public class TTradeStats
    {
        public DateTime LastBuyDate { get; set; }
        public decimal LastBuyPrice { get; set; }
        public DateTime LastSellDate { get; set; }
        public decimal LastSellPrice { get; set; }
        public int TotalBuys { get; set; }
        public int TotalSells { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal LowPrice { get; set; }
        public decimal HighPrice { get; set; }
        public decimal AvgBuyPrice { get; set; }
        public decimal AvgSellPrice { get; set; }
        public decimal Holdings { get; set; }
        public decimal RealizedPnL { get; set; }
        public decimal NextSellTrigger { get; set; }
        public decimal NextBuyTrigger { get; set; }
        public decimal NextSellTriggerPercent { get; set; }
        public decimal NextBuyTriggerPercent { get; set; }
        public decimal TotalInvested { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal TotalCost { get; set; }
        public decimal RealizedProfit { get; set; }
        public decimal FinalPnL { get; set; }
        public decimal CashBalance { get; set; }
        public decimal OriginalInvestment { get; set; }
        public decimal CurrentHoldingValue { get; set; }
        public decimal WinRate { get; set; }
        public decimal LossRate { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public bool BotActive { get; set; }

        /// <summary>
        /// Renders a two-line summary, with money to two decimals, quantity to four and the rates
        /// as percentages.
        /// </summary>
        public override string ToString()
        {
            return $"🏁 Final PnL: ${FinalPnL:F2} - Current Holding Value: ${CurrentHoldingValue:F2} - " +
                                           $"Total Quantity: {TotalQuantity:F4} - Total Invested: ${TotalInvested:F2}\n" +
                   $"📊 Win Rate: {WinRate:F2}% - Loss Rate: {LossRate:F2}% - Total Buys: {TotalBuys} - " +
                                           $"Total Sells: {TotalSells} - Wins: {Wins} - Losses: {Losses}";
        }
    }

    public class TBaseLevel
    {
        public decimal AmountUSD { get; set; }
        public decimal Quantity { get; set; }
        public bool Executed { get; set; }
        public decimal? ExecutedPrice { get; set; }
        public decimal? ExecutedQuantity { get; set; }
        public bool EarlyExitAttempted { get; set; }
        public DateTime? ExecutionTime { get; set; }
        public bool SyntheticSellSuggested { get; set; }
        public decimal? SoldQuantity { get; set; }
        public bool IsLayeredEntry { get; set; }
        /// <summary>
        /// A 0 entry price is allowed. The band check in mTryAddSellLevelAsync skips such levels
        /// because it divides by EntryPrice.
        /// </summary>
        public decimal EntryPrice { get; set; } = default; //can be 0
        public int LevelId { get; set; } = default;
        /// <summary>
        /// Links a SELL to the LevelId of its BUY. mTryAddSellLevelAsync writes 0 when it has no
        /// BUY level.
        /// </summary>
        public int ParentId { get; set; } = 0;
        public DateTime CooldownUntilUtc { get; set; } //how long should be the cooldown...
    }

    public class TActiveTrade
    {
        public string Symbol { get; set; }
        public decimal EntryPrice { get; set; }
        public DateTime Timestamp { get; set; }
        public decimal Quantity { get; set; }
        public bool Open { get; set; }
    }

    public class TTriggerLevel
    {
        public decimal PriceOrPercent { get; set; }
        public decimal AmountUSD { get; set; }
        public bool Executed { get; set; }
        public TriggerType Type { get; set; }
    }

    /// <summary>
    /// Saved as one JSON document holding both lists. The lists start empty, so a fresh instance,
    /// as returned when no file exists, can be used at once.
    /// </summary>
    public class TDcaSellData
    {
        public decimal LastHigh { get; set; }
        public decimal LastLow { get; set; }
        public List<TDcaLevel> DcaLevels { get; set; } = new();
        public List<TSellLevel> SellLevels { get; set; } = new();
    }

    public class TTradePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Quantity { get; set; }

        public TTradePoint(double x, double y, double quantity)
        {
            this.X = x;
            this.Y = y;
            this.Quantity = quantity;
        }
    }

    /// <summary>
    /// File names are relative, so they resolve against the current working directory. Saves
    /// overwrite the whole file. Loads return an empty object when the file is absent, and
    /// malformed JSON makes the deserializer throw.
    /// </summary>
    public static class LevelStorage
    {
        private static readonly string dca_sell_levels = "dca_sell_levels.json";
        private static readonly string dca_sell_levels_bck = "dca_sell_levels_backup.json";
        private static readonly string StopLossFile = "stoploss_levels.json";
        private static readonly string TrailingStopFile = "trailingstop_levels.json";

        public static void mSaveDcaSell(TDcaSellData data)
        {
            var vJSON = System.Text.Json.JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dca_sell_levels, vJSON);
        }

        /// <summary>
        /// Writes the same content to a separate backup file and leaves the main file as it is.
        /// </summary>
        public static void mBackupDcaSell(TDcaSellData data)
        {
            var vJSON = System.Text.Json.JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dca_sell_levels_bck, vJSON);
        }

        /// <summary>
        /// Reads only the backup and returns it. Nothing is written to the main file, so the caller
        /// must save the result there if that is wanted.
        /// </summary>
        public static TDcaSellData mRestoreBackupDcaSell()
        {
            if (!File.Exists(dca_sell_levels_bck))
            {
                return new TDcaSellData();
            }
            
            var json = File.ReadAllText(dca_sell_levels_bck);
            // A file holding the JSON literal null gives a null result, not an empty object.
            return System.Text.Json.JsonSerializer.Deserialize<TDcaSellData>(json);
        }

        public static TDcaSellData mLoadDcaSell()
        {
            if (!File.Exists(dca_sell_levels))
            {
                return new TDcaSellData();
            }

            var json = File.ReadAllText(dca_sell_levels);
            return System.Text.Json.JsonSerializer.Deserialize<TDcaSellData>(json);
        }

        public static void mSaveStopLoss(List<TStopLoss> levels)
        {
            var vFile = mGetFilePath(TriggerType.StopLoss);

            var vJSON = System.Text.Json.JsonSerializer.Serialize(levels, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(vFile, vJSON);
        }

        public static List<TStopLoss> mLoadStopLoss()
        {
            var vJSON = mGetFilePath(TriggerType.StopLoss);

            if (!File.Exists(vJSON))
            {
                return new List<TStopLoss>();
            }

            var json = File.ReadAllText(vJSON);
            return System.Text.Json.JsonSerializer.Deserialize<List<TStopLoss>>(json);
        }

        public static void mSaveTrailStop(List<TTrailingStop> levels)
        {
            var vFile = mGetFilePath(TriggerType.TrailingStop);

            var vJSON = System.Text.Json.JsonSerializer.Serialize(levels, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(vFile, vJSON);
        }

        public static List<TTrailingStop> mLoadTrailStop()
        {
            var vJSON = mGetFilePath(TriggerType.TrailingStop);

            if (!File.Exists(vJSON))
            {
                return new List<TTrailingStop>();
            }

            var json = File.ReadAllText(vJSON);
            return System.Text.Json.JsonSerializer.Deserialize<List<TTrailingStop>>(json);
        }

        /// <summary>
        /// DCA and Sell map to the one file that mSaveDcaSell writes for both lists. Any other type
        /// falls through to a catch-all name. Only StopLoss and TrailingStop are looked up in this
        /// class.
        /// </summary>
        private static string mGetFilePath(TriggerType type) => type switch
        {
            TriggerType.StopLoss => StopLossFile,
            TriggerType.TrailingStop => TrailingStopFile,
            TriggerType.DCA => dca_sell_levels,
            TriggerType.Sell => dca_sell_levels,
            _ => "unknown_levels.json"
        };
    }

    /// <summary>
    /// Each factory builds a new single-entry list on every call, so a caller can change the result
    /// without affecting later calls.
    /// </summary>
    public static class TriggerDefaultsHelper
    {
        public static List<TDcaLevel> mGetDefaultDcaLevels() => new()
        {
            new TDcaLevel { TriggerPercent = 1.5m, AmountUSD = 0, Executed = false }
        };

        public static List<TSellLevel> mGetDefaultSellLevels() => new()
        {
            new TSellLevel { TriggerPercent = 3, Portion = 100, Executed = false }
        };

        public static List<TStopLoss> mGetDefaultStopLossLevels() => new()
        {
            new TStopLoss
            {
                TriggerPercent = 10.0m,
                Executed = true
            }
        };

        /// <summary>
        /// Like the stop-loss default, this entry starts with Executed set to true, and also with
        /// Active false.
        /// </summary>
        public static List<TTrailingStop> mGetDefaultTrailingStops() => new()
        {
            new TTrailingStop
            {
                PeakPrice = 0,
                AmountUSD = 0,
                TrailPercent = 3.0m,
                ActivateAfterGain = 8.0m,
                Active = false,
                Executed = true
            }
        };
    }

    /// <summary>
    /// Tracks a cost-averaged position: each buy adds its dollars and the quantity derived from
    /// them. The average is total dollars over total quantity.
    /// </summary>
    internal class TDcaBacktester
    {
        private decimal totalInvested = 0;
        private decimal totalQuantity = 0;
        private decimal realizedProfit = 0;
        private decimal averageBuyPrice = 0;
        private decimal currentPrice = 0;

        private List<decimal> buyLevels = new();
        private List<decimal> sellLevels = new();

        /// <summary>
        /// Example: 100 USD at 50 buys 2 units, and a further 100 at 25 buys 4, so the average is
        /// 200 / 6 = 33.33. price must be non-zero because it divides amountUsd.
        /// </summary>
        public void AddBuyEntry(decimal price, decimal amountUsd)
        {
            var quantity = amountUsd / price;
            totalInvested += amountUsd;
            totalQuantity += quantity;
            averageBuyPrice = totalInvested / totalQuantity;
            buyLevels.Add(price);

            TLogger.mLog($"Bought at {price} - Total Invested: {totalInvested} - Avg Buy Price: {averageBuyPrice}");
        }

        /// <summary>
        /// Clears the position totals and buy prices only. realizedProfit, currentPrice and
        /// sellLevels keep their values.
        /// </summary>
        public void ResetPosition()
        {
            this.totalInvested = 0;
            this.totalQuantity = 0;
            this.averageBuyPrice = 0;
            this.buyLevels.Clear();
        }
    }

    public class TLicenseLoader
    {
        /// <summary>
        /// Asks for the vault password before the file dialog opens, so it is requested even if the
        /// user then cancels. Cancelling the dialog ends the method with no change.
        /// </summary>
        public static void LoadLicense(OpenFileDialog openFileDialog1, TBridaVioLicenseManager licenseManager)
        {
            openFileDialog1.Title = "Get Renlevex Crypto License Key File";
            CancellationTokenSource cts = new CancellationTokenSource();

            var vPassword = TPasswordPrompt.Show("Please enter your password to access the user vault:");
            var vLicenseVaultPath = TBridaVioLicenseManager.mGetCryptoLicenseVault();

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                var vFullPath = Path.Combine(@vLicenseVaultPath, System.IO.Path.GetFileName(openFileDialog1.FileName));

                // A vault file of the same name is kept, not overwritten, and validation then runs
                // on the vault as it is.
                if (!File.Exists(vFullPath))
                    File.Copy(openFileDialog1.FileName, vFullPath);

                // Waits on the check synchronously through Result. Item2 of the returned tuple
                // decides success.
                var vLicenseValidation = licenseManager.mCheckLocalLicense(vPassword, vLicenseVaultPath, cts.Token, false).Result;

                if (vLicenseValidation.Item2)
                {
                    // On success, mCleanAllLicenses gets the path of the newly placed file, and
                    // the user is asked to restart the application.
                    licenseManager.mCleanAllLicenses(vFullPath);
                    System.Windows.Forms.MessageBox.Show("License loaded successfully... close and reopen your application", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Invalid License detected...", "License Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
