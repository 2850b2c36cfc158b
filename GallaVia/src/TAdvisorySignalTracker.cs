/*
 * Keeps one process-wide, lock-guarded list of advisory signals, loaded from a JSON file next to
 * the executable and rewritten to it atomically. Signals come in from new advisory results, or are
 * rebuilt from Binance futures positions and fills. Each price tick moves pending signals through
 * entry, win, loss or expiry, then the changed list is saved once. Readers get snapshot copies or
 * single matches taken under the same lock. The summary, CSV export, replay and training helpers
 * all start from the recent-hours snapshot. Until mLoadFromDisk runs, the list holds only signals
 * added in this session.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Binance.Net.Objects.Models.Futures;
using GallaVia;
using BridaVio.Advisory;
using MeldaNo;
using Logger = MeldaNo.Logger;
using Newtonsoft.Json;

/// <summary>
/// All state lives in static fields, so every caller in the process shares one signal list and one
/// file.
/// </summary>
public static class TAdvisorySignalTracker
{
    /// <summary>
    /// Guards _signals and also serialises appends to the micro-exit log. A C# lock is re-entrant,
    /// so methods that call mAddSignal or mSaveToDisk while already holding it do not deadlock.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Every method reads or replaces this list only inside lock(_lock), and callers get copies or
    /// single elements, never the list itself.
    /// </summary>
    private static readonly List<TAdvisorySignal> _signals = new List<TAdvisorySignal>();
    /// <summary>
    /// Plain-text log appended one line at a time by mSaveMicroExits; it is never read back here.
    /// </summary>
    private static readonly string _filePathME =Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "advisory_microsignals.txt");
    /// <summary>
    /// Main JSON store. mSaveToDisk writes a ".tmp" file beside it and mRemoveSignalsAndSave a
    /// ".purge.tmp" file; both are swapped in with File.Replace.
    /// </summary>
    private static readonly string _filePath =Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "advisory_signals.json");
    private static readonly string _filePathML = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_win_model.zip");
    private static readonly string _filePathMLV2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_win_model_v2.zip");
    private static readonly string _filePathMLLongV2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_win_long_model_v2.zip");
    private static readonly string _filePathMLShortV2= Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "futures_win_short_model_v2.zip");
    /// <summary>
    /// Shared by load, save, purge and mSerializeSignals, so all JSON read or written has the same
    /// shape: UTC dates, invariant culture, and unknown properties in the file skipped instead of
    /// failing the whole load.
    /// </summary>
    private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
    {
        Formatting = Formatting.Indented,
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        Culture = CultureInfo.InvariantCulture,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        NullValueHandling = NullValueHandling.Include
    };
    /// <summary>
    /// The file may not exist yet, since the first save creates it.
    /// </summary>
    public static string SignalPath => _filePath; // property public

    // Return the last executed signal for symbol+tf that has a close time
    public static TAdvisorySignal GetLastClosedSignal(string symbol, string timeframe)
    {
        // Works on a snapshot copy, so the filter runs without the lock. Unlike
        // GetLastClosedExecuted it does not require Status Closed, so an executed signal that
        // ended as Expired or Cancelled but has a ClosedAt can be returned here.
        var all = mGetAllSignals();
        if (all == null) return null;
        return all.Where(s => s != null && string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.Timeframe, timeframe, StringComparison.OrdinalIgnoreCase) &&
                s.ExecutedOnBinance == true &&
                s.ClosedAt.HasValue )
            .OrderByDescending(s => s.ClosedAt.Value)
            .FirstOrDefault();
    }
    /// <summary>
    /// Returns the newest executed signal that reached Closed, through a win or loss mark or as a
    /// recovered closed trade, for this symbol and timeframe, picked by ClosedAt. Returns null when
    /// nothing matches.
    /// </summary>
    public static TAdvisorySignal GetLastClosedExecuted(string symbol, string tf)
    {
        lock (_lock)
        {
            return _signals
                .Where(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                            s.Timeframe.Equals(tf, StringComparison.OrdinalIgnoreCase) &&
                            s.ExecutedOnBinance &&
                            s.Status == TAdvisorySignalStatus.Closed &&
                            s.ClosedAt.HasValue)
                .OrderByDescending(s => s.ClosedAt!.Value)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Same selection as GetLastClosedExecuted but keyed on the gate decision instead of execution,
    /// so signals the bot skipped still count when the gate was evaluated and passed.
    /// </summary>
    public static TAdvisorySignal GetLastClosedGatePassed(string symbol, string tf)
    {
        lock (_lock)
        {
            return _signals
                .Where(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                            s.Timeframe.Equals(tf, StringComparison.OrdinalIgnoreCase) &&
                            s.GateEvaluated &&
                            s.GatePass &&
                            s.Status == TAdvisorySignalStatus.Closed &&
                            s.ClosedAt.HasValue)
                .OrderByDescending(s => s.ClosedAt!.Value)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// An executed signal counts as open while it has no ClosedAt and is not Closed, Cancelled or
    /// Expired. Among several, the most recently created one is returned.
    /// </summary>
    public static TAdvisorySignal GetLastExecutedOpenSignal(string symbol, string tf, string? direction = null)
    {
        lock (_lock)
        {
            var q = _signals.Where(s =>
                    s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                    s.Timeframe.Equals(tf, StringComparison.OrdinalIgnoreCase) &&
                    s.ExecutedOnBinance &&
                    !s.ClosedAt.HasValue &&
                    s.Status != TAdvisorySignalStatus.Closed &&
                    s.Status != TAdvisorySignalStatus.Cancelled &&
                    s.Status != TAdvisorySignalStatus.Expired);

            // A null, empty or whitespace direction means no direction filter. Otherwise matching
            // ignores case, so recovered "LONG" and registered "Long" both match "long".
            if (!string.IsNullOrWhiteSpace(direction))
                q = q.Where(s => s.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase));

            // Ordering is by CreatedAt, so a recovered open position stamped at recovery time can
            // outrank an older registered signal for the same pair.
            return q.OrderByDescending(s => s.CreatedAt).FirstOrDefault();
        }
    }
    /// <summary>
    /// Falls back to a gate-passed closed signal only when no executed closed one exists, even if
    /// the gate-passed one closed later. Returns null when neither exists.
    /// </summary>
    public static TAdvisorySignal GetReferenceForReEntry(string symbol, string tf)
    {
        // 1) prefer executed
        var exec = GetLastClosedExecuted(symbol, tf);
        if (exec != null) return exec;

        // 2) else gate-passed
        return GetLastClosedGatePassed(symbol, tf);
    }
    /// <summary>
    /// Takes the last 720 hours and keeps signals the gate passed but the bot did not execute.
    /// These go to TMlEvaluator with the given scorer, and the baseline and what-if totals are
    /// logged.
    /// </summary>
    public static void mCompareActualWithModel(TFuturesLogitScorer vscorer)
    {
        var signals = mGetSignalsForLastHours(720).ToList(); // 30 jours

        // Keep only gate-passed signals that were not executed by the bot
        if (signals != null && signals.Count > 0)
            signals = signals.Where(s => s.ExecutedOnBinance == false && s.GatePass == true).ToList();

        // The 0.30f passed here is the cut printed as "pWin>=0.30" in the second log line, so
        // change both together. The 14 and true are passed through unchanged.
        var (baseline, whatIf, rows) = TMlEvaluator.EvaluateExecutedTradesWhatIf(signals, vscorer, 14, 0.30f, true);

        Logger.TLogger.mLog($"[ML-EVAL] Baseline: executed={baseline.Executed}, winRate={baseline.WinRate:P2}, totalPnL={baseline.TotalPnl:F2}, avgPnL={baseline.AvgPnl:F2}");
        Logger.TLogger.mLog($"[ML-EVAL] WhatIf pWin>=0.30: executed={whatIf.Executed}, winRate={whatIf.WinRate:P2}, totalPnL={whatIf.TotalPnl:F2}, avgPnL={whatIf.AvgPnl:F2}");
    }

    /// <summary>
    /// Runs the replay three times over the last 720 hours: gate-passed signals not executed,
    /// gate-passed executed ones with an OrderId, and all gate-passed ones. The third set overlaps
    /// the first two and also holds executed signals without an OrderId. An empty window produces
    /// no output.
    /// </summary>
    public static void mCompareReplayWithModel(TFuturesLogitScorer vscorer, TLossRiskEngine vLossEngine)
    {
        var signals = mGetSignalsForLastHours(720).ToList(); // 30 jours

        if (signals != null && signals.Count > 0)
        {
            var signalsNotExecuted =
                signals.Where(s => s.ExecutedOnBinance == false  && s.GatePass == true).ToList();

            var signalsExecuted =
                signals.Where(s => s.ExecutedOnBinance == true && s.GatePass == true && s.OrderId != null).ToList();

            var signalsAll =
          signals.Where(s => s.GatePass == true).ToList();
            var runner = new TFuturesMlReplayRunner(vscorer, vLossEngine);

            runner.RunSummary(signalsNotExecuted, "Not Executed");
            runner.RunSummary(signalsExecuted, "Executed");
            runner.RunSummary(signalsAll, "All");
        }
    }

    /// <summary>
    /// Trains on signals of the last 720 hours that were executed on Binance and saves the model to
    /// Models\futures_logit_v1.zip under the base directory, a path separate from the model path
    /// fields above. Results and errors appear in modal message boxes, which block the calling
    /// thread until dismissed.
    /// </summary>
    public static void  TrainFuturesModel()
    {
        try
        {

 
            var signals = mGetSignalsForLastHours(720).ToList(); // 30 jours

            // Keep only signals that were actually executed by the bot
            if (signals != null && signals.Count > 0)
                signals = signals.Where(s => s.ExecutedOnBinance == true).ToList();

            // Reached both when the window is empty and when none of its signals was executed.
            if (signals == null || signals.Count == 0)
            {
                MessageBox.Show("No historical signals available for training.", "ML Training",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var modelPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "futures_logit_v1.zip");
            // Creates the Models folder on first use; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);

            // Train + save (expects: IEnumerable<TAdvisorySignal>, outPath, epochs, l2, seed)
            TFuturesLogitTrainer.TrainAndSave(signals, modelPath, 300, 0.25f, 42);

            MessageBox.Show("Logistic regression model trained and saved successfully.", "ML Training",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is shown verbatim as a warning. Any other exception is
            // logged in full and the user sees only a generic message.
            Logger.TLogger.mLog("[ML] Training validation error: " + ex.Message);
            MessageBox.Show(ex.Message, "ML Training", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[ML] Training failed: " + ex);
            MessageBox.Show("Training failed. Check logs for details.", "ML Training Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Reloads the list from disk first, which replaces the in-memory list, so changes not yet
    /// saved are lost. If the file is missing or unreadable, the list stays as it was.
    /// </summary>
    public static void TrainFuturesModelFromHistory()
    {
        // Load history from disk
        mLoadFromDisk(false);
        // Take last 168h of signals
        var signals = mGetSignalsForLastHours(168).ToList();

        var modelPath = _filePathMLV2;
        try
        {
            var myPath = System.AppDomain.CurrentDomain.BaseDirectory; 
            var modelPathLong = _filePathMLLongV2;
            var modelPathShort = _filePathMLShortV2;
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[ML] Training failed: " + ex.Message);
        }
    }


    /// <summary>
    /// Replaces the whole in-memory list with the file contents. A missing file, a null result, or
    /// a read or parse error leaves the current list untouched; errors are only logged.
    /// </summary>
    public static void mLoadFromDisk(bool vLoadModel = true)
    {
        try
        {
            if (!File.Exists(_filePath)) return;

            var json = File.ReadAllText(_filePath);
            // A file holding the JSON literal null deserializes to null and is treated like a
            // missing file.
            var list = JsonConvert.DeserializeObject<List<TAdvisorySignal>>(json, _jsonSettings);
            if (list == null) return;
            // Dates are normalised before the lock is taken, so other methods only ever see the
            // fully converted list. An Unspecified 10:00 stays 10:00 and becomes Utc, while a
            // Local time is converted.
            foreach (var s in list)
            {
                s.CreatedAt = EnsureUtc(s.CreatedAt);
                if (s.EnteredAt.HasValue) s.EnteredAt = EnsureUtc(s.EnteredAt.Value);
                if (s.ClosedAt.HasValue) s.ClosedAt = EnsureUtc(s.ClosedAt.Value);
            }

            // Clear and AddRange under one lock make the swap look like a single step to every
            // other method.
            lock (_lock)
            {
                _signals.Clear();
                _signals.AddRange(list);
            }
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[AdvisorySignals] Load error: " + ex.Message);
        }
    }
    /// <summary>
    /// Same replace-on-success load as mLoadFromDisk, but with default Json.NET settings and no UTC
    /// normalisation, so dates keep whatever kind the parser gives them.
    /// </summary>
    public static void mLoadFromDiskOld(bool vLoadModel = true)
    {
        try
        {
            if (!File.Exists(_filePath)) return;

            var json = File.ReadAllText(_filePath);

            var list = JsonConvert.DeserializeObject<List<TAdvisorySignal>>(json);
            if (list == null) return;

            lock (_lock)
            {
                _signals.Clear();
                _signals.AddRange(list);
            }
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[AdvisorySignals] Load error: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns a new list holding the same signal objects. The caller may change the list freely,
    /// but editing its elements changes tracked state without the lock.
    /// </summary>
    public static List<TAdvisorySignal> mGetAllSignals()
    {
        lock (_lock)
        {
            return _signals.ToList();
        }
    }

    /// <summary>
    /// Filters on CreatedAt against UtcNow minus hours, and materialises the result inside the
    /// lock. For example, hours 168 keeps signals created in the last seven days. The comparison
    /// assumes CreatedAt is UTC, which load and save enforce.
    /// </summary>
    public static IEnumerable<TAdvisorySignal> mGetSignalsForLastHours(int hours)
    {
        var threshold = DateTime.UtcNow.AddHours(-hours);

        lock (_lock)
        {
            return _signals
                .Where(s => s != null && s.CreatedAt >= threshold)
                .ToList();
        }
    }
    /// <summary>
    /// Writes one CSV row per signal created in the last vInterval hours. Header names and row
    /// fields are matched by position only. Some headers differ from the property they hold: EV is
    /// ExpectedValue, OverrideRuleId is OverrideRule, MLWin is WinLikeLihood, MLWinCutQty is
    /// WinRiskAdjustment. Add or move columns in both places together.
    /// </summary>
    public static void mExportSignalsToCsv(string filePath, int vInterval)
    {
        // Helper: string escape for CSV
        string Esc(object s)
        {
            // Null values, including unset nullable fields such as ClosedAt or a missing Advisory,
            // become empty cells.
            if (s == null) return "";
            var str = s.ToString();

            // Quotes a value only when it contains a comma or a quote, and doubles the inner
            // quotes, so a"b becomes "a""b". Values go through ToString with the current culture,
            // so under a culture that uses a comma as decimal separator every decimal gets quoted.
            if (str.Contains(",") || str.Contains("\""))
                return "\"" + str.Replace("\"", "\"\"") + "\"";

            return str;
        }

        // append false truncates an existing file. The using block disposes and flushes the writer
        // even when a row throws.
        using (var sw = new StreamWriter(filePath, append: false, Encoding.UTF8))
        {
            // Header
            sw.WriteLine("Id,OrderId,CreatedAt,Symbol,Timeframe,Direction,Confidence,Entry,StopLoss,TakeProfit1,TakeProfit2,Status,Outcome,ClosedAt,ClosePrice,HitLevel,Rsi,Atr,PredictWin,OverrideRuleId,EV,RR,TradeCost,Quality,LossNet,WinNet,GatePass,RawScore,TP1Perc,EVNet,RRNet," +
                "GateEvaluated" +
              ",AutoOpenExecuted" +
              ",ExecutedOnBinance"+
              ",ExecutionSkippedReason" +
              ",MarginUsed" +
              ",Nominal" +
              ",MLWin" +
              ",MLWinCutQty" +
              ",Liquidation" +
              ",LossLikelihood" +
              ",LossLikelihoodThreshold" +
              ",LossEngineCutQtyPct" +
              ",LossEngineAdverseTriggerPoints" +
              ",LossEngineCutExecuted" +
              ",LossEngineEnableRuntimeCut" +
              ",WindowPass" +
              ",WindowReason" +
              ",DailyPauseTriggered"+
              ",ConsecutiveWinsToday"+
              ",WindowBucket" +
              ",WindowBucketSample" +
              ",WindowBucketRecentSample" +
              ",WindowBucketWins"+
              ",WindowBucketWinRate" +
              ",WindowBucketWilsonWinRate" +
              ",WindowBucketAvgNetPnl" +
              ",WindowBucketRecentAvgNetPnl" +
              ",WindowBucketAdjustedAvgNetPnl" +
              ",WindowBucketAdjustedRecentAvgNetPnl" +
              ",WindowBucketScore" +
              ",Version");
            // Iterates a snapshot, so the lock is not held while the file is written.
            foreach (var s in mGetSignalsForLastHours(vInterval))
            {
                // The "u" format ends in Z but does not convert the time, which is why stored
                // dates are kept in UTC before export.
                sw.WriteLine(
                $"{Esc(s.Id)}," +
                $"{Esc(s.OrderId)}," +
                $"{Esc(s.CreatedAt.ToString("u"))}," +
                $"{Esc(s.Symbol)}," +
                $"{Esc(s.Timeframe)}," +
                $"{Esc(s.Direction)}," +
                $"{Esc(s.Confidence)}," +
                $"{Esc(s.Entry)}," +
                $"{Esc(s.StopLoss)}," +
                $"{Esc(s.TakeProfit1)}," +
                $"{Esc(s.TakeProfit2)}," +
                $"{Esc(s.Status)}," +
                $"{Esc(s.Outcome)}," +
                $"{Esc(s.ClosedAt?.ToString("u"))}," +
                $"{Esc(s.ClosePrice)}," +
                $"{Esc(s.HitLevel)}," +
                $"{Esc(s.Advisory?.Rsi)}," +
                $"{Esc(s.Advisory?.Atr)}," +
                $"{Esc(s.PredictWin)}," +
                $"{Esc(s.OverrideRule)}," +
                $"{Esc(s.ExpectedValue)}," +
                $"{Esc(s.RiskRewardRatio)}," +
                $"{Esc(s.TradeCostEstimate)}," +
                $"{Esc(s.Quality)}," +
                $"{Esc(s.AvgLossNet)}," +
                $"{Esc(s.AvgWinNet)}," +
                $"{Esc(s.GatePass)}," +
                $"{Esc(s.RawScore)}," +
                $"{Esc(s.TP1Perc)}," +
                $"{Esc(s.ExpectedValueNet)}," +
                $"{Esc(s.RiskRewardRatioNet)}," +
                $"{Esc(s.GateEvaluated)}," +
                $"{Esc(s.AutoOpenExecuted)}," +
                $"{Esc(s.ExecutedOnBinance)}," +
                $"{Esc(s.ExecutionSkippedReason)}," +
                $"{Esc(s.MarginUsed)}," +
                $"{Esc(s.Nominal)}," +
                $"{Esc(s.WinLikeLihood)}," +
                $"{Esc(s.WinRiskAdjustment)}," +
                $"{Esc(s.Liquidation)}," +
                $"{Esc(s.LossLikelihood)}," +
                $"{Esc(s.LossLikelihoodThreshold)}," +
                $"{Esc(s.LossEngineCutQtyPct)}," +
                $"{Esc(s.LossEngineAdverseTriggerPoints)}," +
                $"{Esc(s.LossEngineCutExecuted)}," +
                $"{Esc(s.LossEngineEnableRuntimeCut)}," +
               $"{Esc(s.WindowPass)}," +
                $"{Esc(s.WindowReason)}," +
                $"{Esc(s.DailyPauseTriggered)}," +
                $"{Esc(s.ConsecutiveWinsToday)}," +
                $"{Esc(s.WindowBucket)}," +
                $"{Esc(s.WindowBucketSample)}," +
                $"{Esc(s.WindowBucketRecentSample)}," +
                $"{Esc(s.WindowBucketWins)}," +
                $"{Esc(s.WindowBucketWinRate)}," +
                $"{Esc(s.WindowBucketWilsonWinRate)}," +
                $"{Esc(s.WindowBucketAvgNetPnl)}," +
                $"{Esc(s.WindowBucketRecentAvgNetPnl)}," +
                $"{Esc(s.WindowBucketAdjustedAvgNetPnl)}," +
                $"{Esc(s.WindowBucketAdjustedRecentAvgNetPnl)}," +
                $"{Esc(s.WindowBucketScore)}," +
                $"{Esc(s.Version)}");
            }
        }
    }
    /// <summary>
    /// Appends one timestamped line per call. The lock keeps concurrent appends from interleaving,
    /// and failures are logged, not thrown.
    /// </summary>
    public static void mSaveMicroExits(string microexit)
    {
        try
        {
            // The timestamp is UTC to the second, in year-month-day hour:minute:second order,
            // followed by " | " and the message.
            var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} | {microexit}"+ Environment.NewLine;
            lock (_lock)
            {
                File.AppendAllText(_filePathME, line);
            }
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[AdvisorySignals] Save error: " + ex.Message);
        }
    }
    /// <summary>
    /// Writes the whole list to a temporary file and swaps it in, all inside the lock, so no signal
    /// change can slip between snapshot and file. The cost is that every other tracker call waits
    /// during the disk write. Errors are logged and swallowed, so callers cannot detect a failed
    /// save.
    /// </summary>
    public static void mSaveToDisk()
    {
        try
        {
            lock (_lock)
            {
                var list = _signals.ToList(); // snapshot sous lock

                foreach (var s in list)
                {
                    if (s == null) continue;

                    // The snapshot shares its elements with _signals, so this normalisation also
                    // changes the in-memory signals and keeps memory and file in UTC together.
                    s.CreatedAt = EnsureUtc(s.CreatedAt);

                    if (s.EnteredAt.HasValue)
                        s.EnteredAt = EnsureUtc(s.EnteredAt.Value);

                    if (s.ClosedAt.HasValue)
                        s.ClosedAt = EnsureUtc(s.ClosedAt.Value);
                }

                var json = JsonConvert.SerializeObject(list, _jsonSettings);

                // écriture atomique : tmp puis replace
                var tmp = _filePath + ".tmp";
                // If the process stops mid-write, only the .tmp file is incomplete and the
                // previous JSON stays intact.
                File.WriteAllText(tmp, json);

                // File.Replace needs an existing destination, so the first save uses Move instead.
                // Passing null skips the backup copy.
                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, null);
                else
                    File.Move(tmp, _filePath);
            }
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[AdvisorySignals] Save error: " + ex.Message);
        }
    }

    /// <summary>
    /// The snapshot is taken under the lock, but serialization and file writes happen outside it
    /// with default settings. If Delete is never reached, a stale .tmp file remains and the next
    /// call overwrites it.
    /// </summary>
    public static void mSaveToDiskOld()
    {
        try
        {
            List<TAdvisorySignal> copy;
            lock (_lock)
            {
                copy = _signals.ToList();
            }

            var json = JsonConvert.SerializeObject(copy, Newtonsoft.Json.Formatting.Indented);

            // backup simple : write temp then replace
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);

            // replace original
            File.Copy(tmp, _filePath, true);
            File.Delete(tmp);
        }
        catch (Exception ex)
        {
            Logger.TLogger.mLog("[AdvisorySignals] Save error: " + ex.Message);
        }
    }

    /// <summary>
    /// Fuzzy match between a stored signal and a trade rebuilt from fills. Symbol and direction
    /// must match; then an equal order id decides at once. Without one, the close time must be
    /// within 2 minutes and both entry and close prices within tolerance.
    /// </summary>
    private static bool mIsSameRecoveredTrade(TAdvisorySignal signal, TRecoveredBinanceClosedTrade trade)
    {
        if (signal is null || trade is null)
            return false;

        if (!string.Equals(signal.Symbol, trade.Symbol, StringComparison.OrdinalIgnoreCase))
            return false;

        // Direction is compared ignoring case, so registered "Long"/"Short" and recovered
        // "LONG"/"SHORT" are equivalent.
        var recoveredDirection = trade.IsLong ? "LONG" : "SHORT";
        if (!string.Equals(signal.Direction, recoveredDirection, StringComparison.OrdinalIgnoreCase))
            return false;

        // The exit order id is preferred, as in mCreateRecoveredSignalFromClosedTrade, so a
        // recovered signal matches its own trade on later runs.
        string? recoveredOrderId = (trade.ExitOrderId ?? trade.EntryOrderId)?.ToString();

        if (!string.IsNullOrWhiteSpace(signal.OrderId) &&
            !string.IsNullOrWhiteSpace(recoveredOrderId) &&
            string.Equals(signal.OrderId, recoveredOrderId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A signal with no ClosedAt can only match through the order id.
        var sameCloseTime = signal.ClosedAt.HasValue &&
                            Math.Abs((signal.ClosedAt.Value - trade.CloseTimeUtc).TotalMinutes) <= 2;

        var sameEntryPrice = Math.Abs(signal.Entry - trade.EntryPrice) <= mGetTolerance(trade.EntryPrice);

        // A missing ClosePrice is compared as 0, so it matches only a trade closed within
        // tolerance of 0.
        var sameClosePrice = Math.Abs((signal.ClosePrice ?? 0m) - trade.ClosePrice) <= mGetTolerance(trade.ClosePrice);

        return sameCloseTime && sameEntryPrice && sameClosePrice;
    }

    /// <summary>
    /// Absolute tolerance of 0.02% of price with a floor of 0.01. Price 50000 gives 10; price 20
    /// gives 0.004, which is raised to 0.01. Zero or negative prices also get 0.01.
    /// </summary>
    private static decimal mGetTolerance(decimal price)
    {
        if (price <= 0m)
            return 0.01m;

        var pctTolerance = price * 0.0002m; // 0.02%
        return Math.Max(0.01m, pctTolerance);
    }

    /// <summary>
    /// Adds the signal unless one exists with the same symbol, direction and OrderId and a matching
    /// close state: both open, or both closed within 2 minutes of each other. Returns whether it
    /// was added. It does not save to disk.
    /// </summary>
    public static bool mAddSignalIfNotExists(TAdvisorySignal signal)
    {
        if (signal is null)
            return false;

        lock (_lock)
        {
            // string.Equals treats two null OrderIds as equal, so two open signals for the same
            // symbol and direction with no OrderId count as duplicates.
            var exists = _signals.Any(x =>
                x != null &&
                string.Equals(x.Symbol, signal.Symbol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Direction, signal.Direction, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.OrderId, signal.OrderId, StringComparison.OrdinalIgnoreCase) &&
                x.ClosedAt.HasValue == signal.ClosedAt.HasValue &&
                (
                    (!x.ClosedAt.HasValue && !signal.ClosedAt.HasValue) ||
                    (x.ClosedAt.HasValue && signal.ClosedAt.HasValue &&
                     Math.Abs((x.ClosedAt.Value - signal.ClosedAt.Value).TotalMinutes) <= 2)
                )
            );

            if (exists)
                return false;

            _signals.Add(signal);
            return true;
        }
    }

    /// <summary>
    /// Builds a placeholder signal for a live Binance position with no known advisory. It is only
    /// returned, not stored; adding it is up to the caller.
    /// </summary>
    public static TAdvisorySignal? mCreateRecoveredOpenSignalFromBinance(
                BinancePositionV3 pos,
                string tf,
                string version)
    {
        if (pos == null)
            return null;

        // The sign of PositionAmt gives the side; a zero amount is labelled SHORT.
        var isLongRecovered = pos.PositionAmt > 0;

        var qtyBase = Math.Abs(pos.PositionAmt);
        var entryPriceRecovered = pos.EntryPrice;
        // Nominal is size times entry price, e.g. 0.5 at 60000 gives 30000.
        var nominalRecovered = qtyBase * entryPriceRecovered;

        // With leverage 10, MarginUsed becomes 3000; a null or zero leverage gives 0. Pending with
        // ExecutedOnBinance true makes mEvaluateSignals mark it entered at CreatedAt. With
        // StopLoss and both targets at 0, its TP and SL checks never fire unless HardStopLoss is
        // positive. GatePass false keeps it out of gate-passed queries and summaries.
        var signal = new TAdvisorySignal
        {
            Id = Guid.NewGuid(),
            OrderId = null,
            CreatedAt = DateTime.UtcNow,
            Symbol = pos.Symbol,
            Timeframe = string.IsNullOrWhiteSpace(tf) ? "UNK" : tf,
            Direction = isLongRecovered ? "LONG" : "SHORT",
            Confidence = 0,
            Entry = entryPriceRecovered,
            StopLoss = 0,
            TakeProfit1 = 0,
            TakeProfit2 = 0,
            Status = TAdvisorySignalStatus.Pending,
            Outcome = TAdvisorySignalOutcome.Unknown,
            ClosedAt = null,
            ClosePrice = null,
            ExecutedOnBinance = true,
            AutoOpenExecuted = true,
            ExecutionSkippedReason = null,
            Nominal = nominalRecovered,
            MarginUsed = (pos.Leverage > 0 ? nominalRecovered / pos.Leverage.Value : 0),
            Liquidation = pos.LiquidationPrice,
            GateEvaluated = false,
            GatePass = false,
            GateReason = "Recovered from Binance open position; original advisory not available.",
            WindowPass = false,
            WindowReason = "Recovered from Binance open position; no original window evaluation.",
            Version = version
        };

        return signal;
    }

    /// <summary>
    /// Turns a closed trade rebuilt from fills into a closed signal, without storing it. The signal
    /// is dated by the trade's open time, so hour-window queries place it when the trade opened.
    /// </summary>
    public static TAdvisorySignal? mCreateRecoveredSignalFromClosedTrade(TRecoveredBinanceClosedTrade trade, string tf, string version, decimal? leverage = null)
    {
        if (trade is null)
            return null;

        // Without a leverage, MarginUsed is 0. With one, e.g. nominal 10000 and leverage 20, it is
        // 500.
        var safeLeverage = leverage ?? 0m;
        // EntryNotional is used when positive; otherwise quantity times entry price, e.g. 0.2 at
        // 50000 gives 10000.
        var recoveredNominal = trade.EntryNotional > 0m ? trade.EntryNotional : trade.Quantity * trade.EntryPrice;

        // Outcome follows the sign of realized PnL: positive gives Win, negative gives Loss,
        // exactly zero gives Unknown.
        var signal = new TAdvisorySignal
        {
            Id = Guid.NewGuid(),
            OrderId = (trade.ExitOrderId ?? trade.EntryOrderId)?.ToString(),
            CreatedAt = trade.OpenTimeUtc,
            Symbol = trade.Symbol,
            Timeframe = string.IsNullOrWhiteSpace(tf) ? "UNK" : tf,
            Direction = trade.IsLong ? "LONG" : "SHORT",
            Confidence = 0,
            Entry = trade.EntryPrice,
            StopLoss = 0m,
            TakeProfit1 = 0m,
            TakeProfit2 = 0m,
            Status = TAdvisorySignalStatus.Closed,
            ClosedAt = trade.CloseTimeUtc,
            ClosePrice = trade.ClosePrice,
            Outcome = trade.RealizedPnl > 0m ? TAdvisorySignalOutcome.Win : trade.RealizedPnl < 0m ? TAdvisorySignalOutcome.Loss : TAdvisorySignalOutcome.Unknown,
            ExecutedOnBinance = true,
            AutoOpenExecuted = true,
            ExecutionSkippedReason = null,
            Nominal = recoveredNominal,
            MarginUsed = safeLeverage > 0m ? recoveredNominal / safeLeverage : 0m,
            GateEvaluated = false,
            GatePass = false,
            GateReason = "Recovered from Binance futures trade history; original advisory not available.",
            WindowPass = false,
            WindowReason = "Recovered from Binance futures trade history; no original window evaluation.",
            RecoveredNetPnl = trade.RealizedPnl,
            Version = version
        };

        return signal;
    }

    public static void mRecoverMissingClosedSignalsFromBinanceAsync(string symbol, string tf, string version, List<BinanceFuturesUsdtTrade> fills, decimal? leverage = null)
    {
        // The snapshot is taken once. Recovered signals are appended to it below, so later trades
        // in the same batch are also checked against them.
        var all = mGetAllSignals();

        // A null or empty fill list returns without saving. Otherwise the list is saved even when
        // nothing was added.
        if (fills is null || fills.Count == 0)
            return;
        // reconstitue ENTRY + EXIT
        var recoveredClosedTrades = TBinanceTradeRecovery.mRebuildClosedTradesFromFills(fills);

        // Recovered exits

        foreach (var trade in recoveredClosedTrades)
        {
            // The fuzzy trade match is the first filter. mAddSignalIfNotExists then applies its
            // own key check under the lock, so a same-key signal added by another thread meanwhile
            // is still rejected.
            var already = all.Any(x => mIsSameRecoveredTrade(x, trade));

            if (already)
                continue;

            var r = mCreateRecoveredSignalFromClosedTrade(trade, tf, version, leverage);

            if (r is not null)
            {
                // When the add is rejected, the snapshot is left unchanged.
                var added = mAddSignalIfNotExists(r);
                if (added)
                    all.Add(r);
            }
        }

        mSaveToDisk();
    }
    /// <summary>
    /// Adds without any duplicate check and saves the whole list immediately. With vIgnore true,
    /// the signal is still stored and saved, but null is returned.
    /// </summary>
    public static TAdvisorySignal mAddSignal(TAdvisorySignal vSignal, bool vIgnore)
    {
        lock (_lock)
        {
            _signals.Add(vSignal);
        }
        mSaveToDisk(); // optionnel: simple fiabilité
        if (vIgnore == true)
            return null;
        else
            return vSignal;
    }

    /// <summary>
    /// Turns an advisory result into a stored signal and returns it. Returns null without storing
    /// when the result is null, Confidence is zero or negative, or no direction can be read.
    /// </summary>
    public static TAdvisorySignal mRegisterSignal(TAdvisoryResult adv)
    {
        if (adv == null) return null;


        if (adv.Confidence <= 0)
            return null;

        // Trend is used only when Recommendation is null. An empty or whitespace Recommendation is
        // not replaced by Trend and makes the method return null.
        var direction = mNormalizeDirection(adv.Recommendation ?? adv.Trend);
        if (direction == null) return null;

        // Always false here, so mAddSignal returns the stored signal.
        bool ignore = false;

        // Id, CreatedAt and Status are not set here and keep whatever TAdvisorySignal assigns by
        // default. MarginUsed and Nominal come from BTCToTrade and BTCMaxTrade, and IsCoolDown is
        // true whenever CoolDown is non-null.
        var s = new TAdvisorySignal
        {
            Advisory = adv,
            Symbol = adv.Symbol,
            Timeframe = adv.RegimeTimeframe,
            Direction = direction,
            Confidence = adv.Confidence,
            Entry = adv.Entry,
            StopLoss = adv.StopLoss,
            TakeProfit1 = adv.TakeProfit1,
            TakeProfit2 = adv.TakeProfit2,
            HasEntered = adv.HasEntered,
            OverrideRule = adv.RuleId,
            ExpectedValue = adv.ExpectedValue,
            RiskRewardRatio = adv.RiskRewardRatio,
            ExpectedValueNet = adv.ExpectedValueNet,
            RiskRewardRatioNet = adv.RiskRewardRatioNet,
            GateEvaluated = adv.GateEvaluated,
            GatePass = adv.GatePass,
            AvgWinNet = adv.AvgWinNet,
            AvgLossNet = adv.AvgLossNet,
            TradeCostEstimate = adv.TradeCostEstimate,
            PUsed = adv.PUsed,
            RawScore = adv.RawScore,
            TP1Perc = adv.TP1Pct,
            ExecutedOnBinance = adv.ExecutedOnBinance,
            ExecutionSkippedReason = adv.ExecutionSkippedReason,
            BaseQty = adv.BaseQty,
            MarginUsed = adv.BTCToTrade,
            Nominal = adv.BTCMaxTrade,
            IsCoolDown = (adv.CoolDown != null),
            Liquidation = adv.Liquidation
        };

        // Confidence is read as the chance of a long outcome: a Long at 70 gets PredictWin 70, a
        // Short at 70 gets 30. mAddSignal and mSaveToDisk re-enter this lock, so the add and the
        // save finish before another thread sees the list.
        lock (_lock)
        {
            // PredictWin = probability that THIS signal is a winner
            if (direction.ToLower() == "long")
                s.PredictWin = adv.Confidence;
            else
                s.PredictWin = 100 - adv.Confidence;

            var signalout = mAddSignal(s, ignore);

            return signalout;
        }
    }

    /// <summary>
    /// Returns the newest Pending signal for the pair, whether or not it has entered; null when
    /// none.
    /// </summary>
    public static TAdvisorySignal? mGetActiveSignal(string symbol, string timeframe)
    {
        lock (_lock)
        {
            return _signals
                .Where(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
                         && s.Timeframe.Equals(timeframe, StringComparison.OrdinalIgnoreCase)
                         && s.Status == TAdvisorySignalStatus.Pending)
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Any ending counts here, including Expired and Cancelled, so an expiry updates the last
    /// closed time just as a win or loss does.
    /// </summary>
    public static DateTime? mGetLastClosedTime(string symbol, string timeframe)
    {
        lock (_lock)
        {
            var last = _signals
                .Where(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
                         && s.Timeframe.Equals(timeframe, StringComparison.OrdinalIgnoreCase)
                         && (
                                s.Status == TAdvisorySignalStatus.Closed
                             || s.Status == TAdvisorySignalStatus.Expired
                             || s.Status == TAdvisorySignalStatus.Cancelled
                            )
                         && s.ClosedAt.HasValue)
                .OrderByDescending(s => s.ClosedAt!.Value)
                .FirstOrDefault();

            return last?.ClosedAt;
        }
    }

    /// <summary>
    /// Returns the newest signal for the pair and direction in any status; direction matching
    /// ignores case.
    /// </summary>
    public static TAdvisorySignal GetLastSignal(string symbol, string timeframe, string direction)
    {
        lock (_lock)
        {
            return _signals
                .Where(s => s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                            s.Timeframe.Equals(timeframe, StringComparison.OrdinalIgnoreCase) &&
                            s.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.CreatedAt)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Reduces free text to "Long" or "Short" by substring: "STRONG BUY" gives Long, "Sell" gives
    /// Short. Long and buy are tested first, so text naming both sides gives Long. Anything else,
    /// or blank text, gives null.
    /// </summary>
    private static string? mNormalizeDirection(string? rec)
    {
        if (string.IsNullOrWhiteSpace(rec)) return null;
        rec = rec.Trim().ToLowerInvariant();

        if (rec.Contains("long") || rec.Contains("buy"))
            return "Long";

        if (rec.Contains("short") || rec.Contains("sell"))
            return "Short";
        return null;
    }
    /// <summary>
    /// Local times are converted. Unspecified times are relabelled as UTC without shifting the
    /// clock value. UTC times are returned unchanged.
    /// </summary>
    private static DateTime EnsureUtc(DateTime dt)
    {
        if (dt.Kind == DateTimeKind.Utc) return dt;
        if (dt.Kind == DateTimeKind.Local) return dt.ToUniversalTime();
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }
    /// <summary>
    /// Removes matching Ids from memory only; the file keeps them until the next mSaveToDisk.
    /// Returns how many list entries were removed, which can be fewer than requested.
    /// </summary>
    public static int mRemoveSignals(IReadOnlyCollection<Guid> ids)
    {
        if (ids is null)
            throw new ArgumentNullException(nameof(ids));

        if (ids.Count == 0)
            return 0;

        // The set gives fast lookups and collapses duplicate Ids in the request.
        var idSet = new HashSet<Guid>(ids);

        lock (_lock)
        {
            return _signals.RemoveAll(s => s != null && idSet.Contains(s.Id));
        }
    }

    /// <summary>
    /// Uses the same settings as the signal file, so the output has the same shape as what
    /// mLoadFromDisk reads.
    /// </summary>
    public static string mSerializeSignals(IEnumerable<TAdvisorySignal> signals)
    {
        if (signals is null)
            throw new ArgumentNullException(nameof(signals));

        return JsonConvert.SerializeObject(signals, _jsonSettings);
    }
    /// <summary>
    /// All-or-nothing purge. Every requested Id must exist, and the remaining signals are written
    /// and verified on disk before memory is replaced. Returns the removed count or throws; memory
    /// is untouched when the file step fails.
    /// </summary>
    public static int mRemoveSignalsAndSave(IReadOnlyCollection<Guid> signalIds)
    {
        if (signalIds is null)
            throw new ArgumentNullException(nameof(signalIds));

        if (signalIds.Count == 0)
            return 0;

        var idSet = new HashSet<Guid>(signalIds);

        lock (_lock)
        {
            // If any requested Id is missing, the method throws before changing anything, e.g.
            // three Ids requested and two found.
            var foundIds = _signals.Where(s => s != null && idSet.Contains(s.Id)).Select(s => s.Id).ToHashSet();
            if (foundIds.Count != idSet.Count)
                throw new InvalidOperationException("One or more signals requested for purge no longer exist in the tracker.");

            var remaining = _signals.Where(s => s != null && !idSet.Contains(s.Id)).ToList();

            // Normalize before reload / UI refresh
            foreach (var s in remaining)
            {
                if (s == null) continue;
                s.CreatedAt = EnsureUtc(s.CreatedAt);
                if (s.EnteredAt.HasValue) s.EnteredAt = EnsureUtc(s.EnteredAt.Value);
                if (s.ClosedAt.HasValue) s.ClosedAt = EnsureUtc(s.ClosedAt.Value);
            }

            var json = JsonConvert.SerializeObject(remaining, _jsonSettings);

            var tmp = _filePath + ".purge.tmp";
            try
            {
                File.WriteAllText(tmp, json);
                // Reading the temp file back and comparing counts catches a truncated or
                // unreadable write before it replaces the real file.
                var verification = JsonConvert.DeserializeObject<List<TAdvisorySignal>>(File.ReadAllText(tmp), _jsonSettings);
                if (verification is null || verification.Count != remaining.Count)
                    throw new IOException("Signal purge persistence verification failed.");

                // Replace is called without a backup path; Move covers the case where no file
                // exists yet.
                if (File.Exists(_filePath))
                    File.Replace(tmp, _filePath, null);
                else
                    File.Move(tmp, _filePath);

                // Update memory only AFTER the persisted file has been committed.
                var before = _signals.Count;
                _signals.Clear();
                _signals.AddRange(remaining);
                var removedCount = before - _signals.Count;

                if (removedCount != idSet.Count)
                    throw new InvalidOperationException(
                        "Signal purge count mismatch. " +
                        $"Requested={idSet.Count}, Removed={removedCount}.");

                return removedCount;
            }
            finally
            {
                // After Replace or Move the temp file normally no longer exists. This cleanup
                // matters when writing or verification failed, and its own errors never hide the
                // original exception.
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch
                {
                    // ignore temp-file cleanup failure
                }
            }
        }
    }

    /// <summary>
    /// Returns the shared settings object itself, so any change a caller makes affects every later
    /// load, save and purge.
    /// </summary>
    public static JsonSerializerSettings JsonSettings => _jsonSettings;

    /// <summary>
    /// Moves every Pending signal for one symbol forward against one price and saves once if
    /// anything changed. A blank symbol or a non-positive price does nothing. Each call sees only
    /// the current price, so a move that crossed both a target and the stop between calls is judged
    /// by where the price is now.
    /// </summary>
    public static void mEvaluateSignals(string symbol, decimal currentPrice, TimeSpan? maxAge = null)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return;
        if (currentPrice <= 0) return;

        var now = DateTime.UtcNow;
        // The default lifetime is 24 hours, and it applies only to signals not executed on
        // Binance.
        var age = maxAge ?? TimeSpan.FromHours(24);

        bool changed = false;

        lock (_lock)
        {
            // Pending covers both signals not yet entered and entered but still open; Closed and
            // Expired ones drop out.
            var actives = _signals
                .Where(s => s.Status == TAdvisorySignalStatus.Pending
                         && s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var s in actives)
            {
                // Prefer hard SL when this signal was actually executed on Binance
                var effSl = (s.ExecutedOnBinance && s.HardStopLoss > 0m) ? s.HardStopLoss : s.StopLoss;
                // The same stop is used for invalidation and for loss: the exchange hard stop when
                // the signal was executed and has one above 0, otherwise the strategy stop. The
                // source is recorded as HitLevel on a loss.
                var effSlSrc = (s.ExecutedOnBinance && s.HardStopLoss > 0m) ? "HardSL" : "StrategySL";

                // Normalize direction defensively
                var dir = (s.Direction ?? string.Empty).Trim();
                // Exact match after trimming, ignoring case, so "LONG" and " long " qualify but
                // "Buy" does not.
                var isLong = dir.Equals("Long", StringComparison.OrdinalIgnoreCase);
                var isShort = dir.Equals("Short", StringComparison.OrdinalIgnoreCase);

                // Any other direction expires the signal at once and keeps the raw text in
                // HitLevel, e.g. "InvalidDirection:Buy". This applies to executed signals too.
                if (!isLong && !isShort)
                {
                    s.Status = TAdvisorySignalStatus.Expired;
                    s.Outcome = TAdvisorySignalOutcome.Unknown;
                    s.ClosedAt = now;
                    s.ClosePrice = currentPrice;
                    s.HitLevel = "InvalidDirection:" + dir;
                    changed = true;
                    continue;
                }

                // Age expiration (only for signals not executed on Binance)
                var createdUtc = s.CreatedAt.Kind == DateTimeKind.Local
                    ? s.CreatedAt.ToUniversalTime()
                    : (s.CreatedAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(s.CreatedAt, DateTimeKind.Utc) : s.CreatedAt);

                // Executed signals never expire by age; they stay Pending until a target or stop
                // is hit. A non-executed signal created 25 hours ago, with the default 24-hour
                // limit, expires here with HitLevel "Expired".
                if (!s.ExecutedOnBinance && (now - createdUtc) > age)
                {
                    s.Status = TAdvisorySignalStatus.Expired;
                    s.Outcome = TAdvisorySignalOutcome.Unknown;
                    s.ClosedAt = now;
                    s.ClosePrice = currentPrice;
                    s.HitLevel = "Expired";
                    changed = true;
                    continue;
                }

                // Mark as entered for executed orders (used later to derive snapshot metrics)
                if (s.ExecutedOnBinance && !s.HasEntered)
                {
                    // An executed signal counts as entered from its creation time and skips the
                    // price-based entry check below.
                    s.HasEntered = true;
                    if (!s.EnteredAt.HasValue) s.EnteredAt = s.CreatedAt;
                    changed = true;
                }

                // Entry logic (pre-entry only)
                if (!s.HasEntered)
                {
                    // A Long enters once price is at or above Entry. Before that, a price at or
                    // below the stop expires it without a loss. Example with Entry 100 and stop
                    // 95: 101 enters, 94 expires with InvalidatedBeforeEntry_SL, 97 waits. Short
                    // mirrors both checks. An Entry of 0 never enters by price.
                    if (isLong)
                    {
                        if (s.Entry > 0m && currentPrice >= s.Entry)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                            changed = true;
                        }
                        else if (effSl > 0m && currentPrice <= effSl)
                        {
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;
                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;
                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue;
                        }
                    }
                    else
                    {
                        if (s.Entry > 0m && currentPrice <= s.Entry)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                            changed = true;
                        }
                        else if (effSl > 0m && currentPrice >= effSl)
                        {
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;
                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;
                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue;
                        }
                    }

                    // A signal that entered on this tick falls through and is checked against its
                    // targets with the same price.
                    if (!s.HasEntered)
                        continue;
                }

                // TP2 is tested before TP1, so the farther target is recorded when both are
                // reached; targets or stop at 0 are ignored. For a Long with TP1 105, TP2 110 and
                // stop 95: 111 closes as a TP2 win, 106 as TP1, 94 as a loss, and 100 leaves it
                // open.
                if (isLong)
                {
                    if (s.TakeProfit2 > 0m && currentPrice >= s.TakeProfit2) { mMarkWin(s, currentPrice, now, "TP2"); changed = true; }
                    else if (s.TakeProfit1 > 0m && currentPrice >= s.TakeProfit1) { mMarkWin(s, currentPrice, now, "TP1"); changed = true; }
                    else if (effSl > 0m && currentPrice <= effSl) { mMarkLoss(s, currentPrice, now, effSlSrc); changed = true; }
                }
                else
                {
                    if (s.TakeProfit2 > 0m && currentPrice <= s.TakeProfit2) { mMarkWin(s, currentPrice, now, "TP2"); changed = true; }
                    else if (s.TakeProfit1 > 0m && currentPrice <= s.TakeProfit1) { mMarkWin(s, currentPrice, now, "TP1"); changed = true; }
                    else if (effSl > 0m && currentPrice >= effSl) { mMarkLoss(s, currentPrice, now, effSlSrc); changed = true; }
                }
            }
        }

        // One save after the loop writes every change from this call in a single file write.
        if (changed) mSaveToDisk();
    }
    /// <summary>
    /// Same steps as mEvaluateSignals, except the age limit applies to every pending signal.
    /// Executed signals also expire after maxAge, 24 hours by default, if no target or stop is hit.
    /// </summary>
    public static void mEvaluateSignalsOld2(string symbol, decimal currentPrice, TimeSpan? maxAge = null)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return;
        if (currentPrice <= 0) return;

        var now = DateTime.UtcNow;
        var age = maxAge ?? TimeSpan.FromHours(24);

        bool changed = false;

        lock (_lock)
        {
            var actives = _signals
                .Where(s => s.Status == TAdvisorySignalStatus.Pending
                         && s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var s in actives)
            {
                // Prefer hard SL when this signal was actually executed on Binance
                var effSl = (s.ExecutedOnBinance && s.HardStopLoss > 0m) ? s.HardStopLoss : s.StopLoss;
                var effSlSrc = (s.ExecutedOnBinance && s.HardStopLoss > 0m) ? "HardSL" : "StrategySL";

                // Normalize direction defensively
                var dir = (s.Direction ?? string.Empty).Trim();
                var isLong = dir.Equals("Long", StringComparison.OrdinalIgnoreCase);
                var isShort = dir.Equals("Short", StringComparison.OrdinalIgnoreCase);

                if (!isLong && !isShort)
                {
                    s.Status = TAdvisorySignalStatus.Expired;
                    s.Outcome = TAdvisorySignalOutcome.Unknown;
                    s.ClosedAt = now;
                    s.ClosePrice = currentPrice;
                    s.HitLevel = "InvalidDirection:" + dir;
                    changed = true;
                    continue;
                }

                // Age expiration
                var createdUtc = s.CreatedAt.Kind == DateTimeKind.Local
                    ? s.CreatedAt.ToUniversalTime()
                    : (s.CreatedAt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(s.CreatedAt, DateTimeKind.Utc) : s.CreatedAt);

                if ((now - createdUtc) > age)
                {
                    s.Status = TAdvisorySignalStatus.Expired;
                    s.Outcome = TAdvisorySignalOutcome.Unknown;
                    s.ClosedAt = now;
                    s.ClosePrice = currentPrice;
                    s.HitLevel = "Expired";
                    changed = true;
                    continue;
                }

                // Mark as entered for executed orders (used later to derive snapshot metrics)
                if (s.ExecutedOnBinance && !s.HasEntered)
                {
                    s.HasEntered = true;
                    if (!s.EnteredAt.HasValue) s.EnteredAt = s.CreatedAt;
                    changed = true;
                }

                // Entry logic (uses effSl for invalidation)
                if (!s.HasEntered)
                {
                    if (isLong)
                    {
                        if (s.Entry > 0m && currentPrice >= s.Entry)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                            changed = true;
                        }
                        else if (effSl > 0m && currentPrice <= effSl)
                        {
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;
                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;
                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue;
                        }
                    }
                    else
                    {
                        if (s.Entry > 0m && currentPrice <= s.Entry)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                            changed = true;
                        }
                        else if (effSl > 0m && currentPrice >= effSl)
                        {
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;
                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;
                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue;
                        }
                    }

                    if (!s.HasEntered)
                        continue;
                }

                if (isLong)
                {
                    if (s.TakeProfit2 > 0m && currentPrice >= s.TakeProfit2) { mMarkWin(s, currentPrice, now, "TP2"); changed = true; }
                    else if (s.TakeProfit1 > 0m && currentPrice >= s.TakeProfit1) { mMarkWin(s, currentPrice, now, "TP1"); changed = true; }
                    else if (effSl > 0m && currentPrice <= effSl) { mMarkLoss(s, currentPrice, now, effSlSrc); changed = true; }
                }
                else
                {
                    if (s.TakeProfit2 > 0m && currentPrice <= s.TakeProfit2) { mMarkWin(s, currentPrice, now, "TP2"); changed = true; }
                    else if (s.TakeProfit1 > 0m && currentPrice <= s.TakeProfit1) { mMarkWin(s, currentPrice, now, "TP1"); changed = true; }
                    else if (effSl > 0m && currentPrice >= effSl) { mMarkLoss(s, currentPrice, now, effSlSrc); changed = true; }
                }
            }
        }

        if (changed) mSaveToDisk();
    }

    /// <summary>
    /// Default lifetime of 6 hours for all pending signals. Direction is compared exactly and
    /// case-sensitively with "Long" and "Short", so other spellings are neither entered nor closed.
    /// Only the strategy stop is used, and CreatedAt is compared with UtcNow without adjusting its
    /// kind.
    /// </summary>
    public static void mEvaluateSignalsOld(string symbol, decimal currentPrice, TimeSpan? maxAge = null)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return;
        if (currentPrice <= 0) return;

        var now = DateTime.UtcNow;
        // Expire pending trades after 6 hours by default
        var age = maxAge ?? TimeSpan.FromHours(6);

        bool changed = false;

        lock (_lock)
        {
            var actives = _signals
                .Where(s => s.Status == TAdvisorySignalStatus.Pending
                         && s.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var s in actives)
            {
                // ✅ Expire trades older than max age
                if ((now - s.CreatedAt) > age)
                {
                    s.Status = TAdvisorySignalStatus.Expired;
                    s.Outcome = TAdvisorySignalOutcome.Unknown;

                    s.ClosedAt = now;
                    s.ClosePrice = currentPrice;

                    s.HitLevel = "Expired";
                    changed = true;
                    continue;
                }
                // --- ENTRY LOGIC ---
                if (!s.HasEntered)
                {
                    if (s.Direction == "Long")
                    {
                        // Long enters when price rises
                        if (currentPrice >= s.Entry && s.Entry > 0)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                        }
                        else if (s.StopLoss > 0 && currentPrice <= s.StopLoss)
                        {
                            // Hard invalidation BEFORE entry
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;

                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;

                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue; // trade fully invalidated
                        }
                    }
                    else if (s.Direction == "Short")
                    {
                        // Short enters when price falls
                        if (currentPrice <= s.Entry && s.Entry > 0)
                        {
                            s.HasEntered = true;
                            s.EnteredAt = now;
                        }
                        else if (s.StopLoss > 0 && currentPrice >= s.StopLoss)
                        {
                            // Hard invalidation BEFORE entry
                            s.Status = TAdvisorySignalStatus.Expired;
                            s.Outcome = TAdvisorySignalOutcome.Unknown;

                            s.ClosedAt = now;
                            s.ClosePrice = currentPrice;

                            s.HitLevel = "InvalidatedBeforeEntry_SL";
                            changed = true;
                            continue;
                        }
                    }

                    if (!s.HasEntered)
                        continue;
                }
                // --- TP/SL once Entered ---
                if (s.Direction == "Long")
                {
                    if (currentPrice >= s.TakeProfit2 && s.TakeProfit2 > 0)
                    {
                        mMarkWin(s, currentPrice, now, "TP2");
                        changed = true;
                    }
                    else if (currentPrice >= s.TakeProfit1 && s.TakeProfit1 > 0)
                    {
                        mMarkWin(s, currentPrice, now, "TP1");
                        changed = true;
                    }
                    else if (s.StopLoss > 0 && currentPrice <= s.StopLoss)
                    {
                        mMarkLoss(s, currentPrice, now, "SL");
                        changed = true;
                    }
                }
                else if (s.Direction == "Short")
                {
                    if (s.TakeProfit2 > 0 && currentPrice <= s.TakeProfit2)
                    {
                        mMarkWin(s, currentPrice, now, "TP2");
                        changed = true;
                    }
                    else if (s.TakeProfit1 > 0 && currentPrice <= s.TakeProfit1)
                    {
                        mMarkWin(s, currentPrice, now, "TP1");
                        changed = true;
                    }
                    else if (s.StopLoss > 0 && currentPrice >= s.StopLoss)
                    {
                        mMarkLoss(s, currentPrice, now, "SL");
                        changed = true;
                    }
                }

             

            }
        }

        if (changed)
            mSaveToDisk();
    }

    /// <summary>
    /// Setting Status to Closed removes the signal from every Pending filter and makes it visible
    /// to the closed-signal queries.
    /// </summary>
    private static void mMarkWin(TAdvisorySignal s, decimal price, DateTime when, string level)
    {
        s.Status = TAdvisorySignalStatus.Closed;
        s.Outcome = TAdvisorySignalOutcome.Win;
        s.ClosePrice = price;
        s.ClosedAt = when;
        s.HitLevel = level;            
    }

    /// <summary>
    /// Same as mMarkWin but with Outcome Loss. level is "HardSL" or "StrategySL" from
    /// mEvaluateSignals and mEvaluateSignalsOld2, or "SL" from mEvaluateSignalsOld.
    /// </summary>
    private static void mMarkLoss(TAdvisorySignal s, decimal price, DateTime when, string level)
    {
        s.Status = TAdvisorySignalStatus.Closed;
        s.Outcome = TAdvisorySignalOutcome.Loss;
        s.ClosePrice = price;
        s.ClosedAt = when;
        s.HitLevel = level;
    }
    /// <summary>
    /// One confidence range in mGetSummary; MinConfidence and MaxConfidence are both inclusive.
    /// </summary>
    public class TAdvisoryConfidenceBucketSummary
    {
        public int MinConfidence { get; set; }
        public int MaxConfidence { get; set; }

        public int TotalSignals { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }

        /// <summary>
        /// Wins divided by wins plus losses, times 100, rounded to 2 places; 0 when nothing in the
        /// range resolved.
        /// </summary>
        public decimal AccuracyPct { get; set; }

        // Grouped direction stats inside each bucket
        public List<TAdvisoryBucketDirectionSummary> DirectionStats { get; set; }
    }
    /// <summary>
    /// Per-direction totals over the whole window. Pending and Expired count by Status, while Wins
    /// and Losses count by Outcome, so an expired signal with Unknown outcome adds to Expired only.
    /// </summary>
    public class TAdvisoryDirectionSummary
    {
        public string Direction { get; set; }     // Long / Short
        public int TotalSignals { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Pending { get; set; }
        public int Expired { get; set; }
        public decimal AccuracyPct { get; set; }  // fiabilité %
    }

    public class TAdvisoryBucketDirectionSummary
    {
        public string Direction { get; set; }     // Long / Short
        public int TotalSignals { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public decimal AccuracyPct { get; set; }
    }
    /// <summary>
    /// Counts without the Bin suffix cover every gate-passed signal in the window; those with it
    /// cover only signals executed on Binance.
    /// </summary>
    public class TAdvisorySummary
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public int TotalSignals { get; set; }
        /// <summary>
        /// Counts all executed signals in the window, whatever their outcome.
        /// </summary>
        public int TotalSignalsBin { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int Pending { get; set; }
        public int Expired { get; set; }

        public int WinsBin { get; set; }
        public int LossesBin { get; set; }
        public int UnknownBin { get; set; }

        /// <summary>
        /// Holds a 0 to 1 fraction, unlike the other accuracy fields, which are percentages.
        /// </summary>
        public decimal OverallAccuracyBinPct { get; set; }
        public decimal OverallAccuracyPct { get; set; }

        public List<TAdvisoryConfidenceBucketSummary> Buckets { get; set; }
        // Direction breakdown
        public List<TAdvisoryDirectionSummary> Directions { get; set; }

        public DateTime TimeStamp { get; set; }
    }
    /// <summary>
    /// Summarises gate-evaluated, gate-passed signals created within the window: overall outcomes,
    /// executed outcomes, confidence ranges and directions. Signals are selected under the lock and
    /// counted outside it on the copied list.
    /// </summary>
    public static TAdvisorySummary mGetSummary(TimeSpan window)
    {
        var to = DateTime.UtcNow;
        var from = to - window;

        List<TAdvisorySignal> inWindow;
        lock (_lock)
        {
            // Signals never gate-evaluated, or that failed the gate, are left out of every count
            // below.
            inWindow = _signals
                .Where(s => s.CreatedAt >= from 
                && s.GatePass == true
                && s.CreatedAt <= to
                && s.GateEvaluated == true)
                .ToList();
        }
        // Ne compter que les trades exécutés (Binance)
        int winsEx = inWindow.Count(s => s.ExecutedOnBinance && s.Outcome == TAdvisorySignalOutcome.Win);
        int lossesEx = inWindow.Count(s => s.ExecutedOnBinance && s.Outcome == TAdvisorySignalOutcome.Loss);
        int unknownEx = inWindow.Count(s => s.ExecutedOnBinance && s.Outcome == TAdvisorySignalOutcome.Unknown);

        // Global (avec et sans exécution)
        var total = inWindow.Count;
        var totalWinLoss = inWindow.Count(s => s.ExecutedOnBinance);
        var wins = inWindow.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
        var losses = inWindow.Count(s => s.Outcome == TAdvisorySignalOutcome.Loss);
        var pending = inWindow.Count(s => s.Status == TAdvisorySignalStatus.Pending);
        var expired = inWindow.Count(s => s.Status == TAdvisorySignalStatus.Expired);

        decimal overallAcc = 0;
       
        // Expired and pending signals are excluded from accuracy: 6 wins and 2 losses among 12
        // signals give 75.
        var totalResolved = wins + losses;
        if (totalResolved > 0)
            overallAcc = (decimal)wins / totalResolved * 100m;

        decimal winRateBin= 0;

        var totalResolvedEx = winsEx + lossesEx;
        // Not multiplied by 100: 3 executed wins and 1 executed loss give 0.75.
        if (totalResolvedEx > 0)
            winRateBin = (decimal)winsEx / totalResolvedEx;
        // Buckets de confiance
        var bucketDefs = new (int Min, int Max)[]
        {
            (1, 20),
            (21, 40),
            (41, 60),
            (61, 80),
            (81, 100)
        };

        var buckets = new List<TAdvisoryConfidenceBucketSummary>();
        // A confidence outside 1 to 100, such as 0, falls in no range and counts only in the
        // totals. Ranges with no signals are left out of the list.
        foreach (var def in bucketDefs)
        {
            var bucket = inWindow
                .Where(s => s.Confidence >= def.Min && s.Confidence <= def.Max)
                .ToList();

            if (bucket.Count == 0) continue;

            var bWins = bucket.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
            var bLosses = bucket.Count(s => s.Outcome == TAdvisorySignalOutcome.Loss);
            var bTotalRes = bWins + bLosses;

            decimal bucketAcc = 0;
            if (bTotalRes > 0)
                bucketAcc = (decimal)bWins / bTotalRes * 100m;


            // Build per-direction stats *inside this confidence bucket*
            var bucketDirections = bucket
                .Where(s => !string.IsNullOrEmpty((s.Direction ?? string.Empty).Trim()))
                .GroupBy(s => (s.Direction ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Groups use the trimmed direction, ignoring case, with blanks dropped, so
                    // "Long" and " long" form one group keyed by the first spelling met.
                    var dWins = g.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
                    var dLosses = g.Count(s => s.Outcome == TAdvisorySignalOutcome.Loss);
                    var dResolved = dWins + dLosses;

                    decimal dAcc = 0;
                    if (dResolved > 0)
                        dAcc = (decimal)dWins / dResolved * 100m;

                    return new TAdvisoryBucketDirectionSummary
                    {
                        Direction = g.Key,
                        TotalSignals = g.Count(),
                        Wins = dWins,
                        Losses = dLosses,
                        AccuracyPct = Math.Round(dAcc, 2)
                    };
                })
                .ToList();

            buckets.Add(new TAdvisoryConfidenceBucketSummary
            {
                MinConfidence = def.Min,
                MaxConfidence = def.Max,
                TotalSignals = bucket.Count,
                Wins = bWins,
                Losses = bLosses,
                AccuracyPct = Math.Round(bucketAcc, 2),
                DirectionStats = bucketDirections
            });
        }

        // ✅ Direction breakdown (Long / Short / Neutral if any)
        var directions = inWindow
            .Where(s => !string.IsNullOrEmpty((s.Direction ?? string.Empty).Trim()))
            .GroupBy(s => (s.Direction ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Same grouping as the per-range stats, but over the whole window and with Pending
                // and Expired counted by Status.
                var dw = g.Count(s => s.Outcome == TAdvisorySignalOutcome.Win);
                var dl = g.Count(s => s.Outcome == TAdvisorySignalOutcome.Loss);
                var dp = g.Count(s => s.Status == TAdvisorySignalStatus.Pending);
                var de = g.Count(s => s.Status == TAdvisorySignalStatus.Expired);

                var dResolved = dw + dl;
                decimal dAcc = 0;
                if (dResolved > 0)
                    dAcc = (decimal)dw / dResolved * 100m;

                return new TAdvisoryDirectionSummary
                {
                    Direction = g.Key, // "Long", "Short", (Neutral if yours uses it)
                    TotalSignals = g.Count(),
                    Wins = dw,
                    Losses = dl,
                    Pending = dp,
                    Expired = de,
                    AccuracyPct = Math.Round(dAcc, 2)
                };
            })
            .ToList();

        // Values are rounded only when the result objects are built, so the counts and ratios
        // above stay exact until then.
        return new TAdvisorySummary
        {
            From = from,
            To = to,
            TotalSignals = total,
            TotalSignalsBin = totalWinLoss,
            Wins = wins,
            Losses = losses,
            Pending = pending,
            Expired = expired,
            WinsBin= winsEx,
            LossesBin=lossesEx,
            UnknownBin=  unknownEx,
            OverallAccuracyBinPct = Math.Round(winRateBin, 2),
            OverallAccuracyPct = Math.Round(overallAcc, 2),
            Buckets = buckets,
            Directions = directions,
            TimeStamp = DateTime.UtcNow
        };
    }
}
