/*
 * Loads the analytics history for a screen and turns performance summaries into KPI clusters,
 * key/value rows, charts and exported report text. On first show, LoadAsync fetches every signal
 * first. It then derives a start time from the subclass's selected period, or else from the
 * earliest recent signal. With that window it fetches executed trades and exchange income (income
 * in six-day chunks) into shared lists, then calls the subclass's Rebind.
 * RefreshSelectedPeriodAsync reloads only trades and income for a newly chosen period. A shared
 * loading flag keeps the two paths from overlapping, and a period change asked for mid-load is
 * queued to run once the load ends. Theme changes call Rebind again on a visible screen, or flag
 * it for the next show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using BridaVio.Futures.Core.Analytics;
using BridaVio.Futures.Core.Enums;
using BridaVio.Futures.Core.Events;
using BridaVio.Futures.Core.Interfaces;
using BridaVio.Futures.Core.Models;
using BridaVio.Futures.UI.Charts;
using BridaVio.Futures.UI.Controls;
using BridaVio.Futures.UI.Shell;
using BridaVio.Futures.UI.Theme;

namespace BridaVio.Futures.App.Screens
{
    /// <summary>
    /// Shared base for the analytics screens: data acquisition (signals + executed trades +
    /// exchange income, bounded history), re-render-on-theme-change, KPI lane / KV grid / chart
    /// helpers and the copy/export plumbing. The concrete screens own their layouts.
    /// </summary>
    public abstract class AnalyticsScreenBase : ScreenBase
    {
        /// <summary>
        /// The service fields below are resolved once in Initialize and are unset before it runs,
        /// so no load or helper may be called earlier.
        /// </summary>
        protected ISignalTracker Signals;
        protected IPositionTracker Positions;
        protected IBinanceTradingService Binance;
        protected IApplicationLogService Log;
        protected IAppEvents AppEvents;
        /// <summary>
        /// Each of the three history lists is replaced whole by every load, never appended to, and
        /// starts empty so Rebind can run before any data arrives.
        /// </summary>
        protected List<AdvisorySignal> AllSignals = new List<AdvisorySignal>();
        protected List<ExecutedTrade> AllFills = new List<ExecutedTrade>();
        protected List<IncomeRecord> AllIncome = new List<IncomeRecord>();
        protected IExportService Export;
        protected IEmailService Email;
        protected IRenlevexCommandService Commands;
        /// <summary>
        /// Set before the first load starts so later shows do not start another one; reset only
        /// when that load throws.
        /// </summary>
        protected bool Loaded;
        /// <summary>
        /// Set when a theme change reaches this screen while it is hidden, and cleared by the next
        /// OnShown that applies it.
        /// </summary>
        private bool _rebindStale;
        /// <summary>
        /// Shared by LoadAsync and RefreshSelectedPeriodAsync so that at most one of them fetches
        /// and rebinds at a time.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Records a period change asked for while a load was running; whichever load finishes next
        /// clears it and runs the refresh.
        /// </summary>
        private bool _periodRefreshPending;

        /// <summary>
        /// Rebuilds the concrete screen's layout from AllSignals, AllFills and AllIncome; it runs
        /// at the end of each successful load and after theme changes.
        /// </summary>
        protected abstract void Rebind();

        /// <summary>
        /// Whether executed trades are loaded; screens that do not need them override this.
        /// </summary>
        protected virtual bool LoadExecutedTrades => true;

        /// <summary>
        /// Whether exchange income history is loaded; screens that do not need it override this.
        /// </summary>
        protected virtual bool LoadBinanceIncome => true;

        /// <summary>
        /// Analytics screens normally calculate from their own trading-live history boundary.
        /// Hub Reports overrides this with its selected report period.
        /// </summary>
        protected virtual DateTime? GetSelectedFromUtc()
        {
            // Null means no explicit period, so both load paths fall back to GetLiveHistoryFrom
            // over the loaded signals.
            return null;
        }

        /// <summary>
        /// Resolves all collaborators from the service provider and hooks the theme event that
        /// repaints the screen.
        /// </summary>
        public override void Initialize(IServiceProvider services)
        {
            base.Initialize(services);
            Signals = Get<ISignalTracker>();
            Positions = Get<IPositionTracker>();
            Binance = Get<IBinanceTradingService>();
            Runtime = Get<IRuntimeStatusService>();
            Log = Get<IApplicationLogService>();
            AppEvents = Get<IAppEvents>();
            Export = Get<IExportService>();
            Email = Get<IEmailService>();
            Commands = Get<IRenlevexCommandService>();
            AppEvents.ThemeChanged += (s, m) =>
            {
                if (!IsHandleCreated || IsDisposed) return;                 // Dispose orphans the subscription — guard, don't unsubscribe
                if (Visible)
                {
                    // BeginInvoke queues Rebind on the control's own thread, so the handler works
                    // whichever thread raises the event.
                    BeginInvoke(new Action(Rebind));
                }
                else
                {
                    _rebindStale = true;                                     // repaint on next show, not on a hidden control
                }
            };
        }

        public override void OnShown()
        {
            // The first show starts the load without awaiting it; exceptions inside LoadAsync are
            // caught there, so the discarded task does not fault silently.
            if (!Loaded)
            {
                Loaded = true;
                var ignored = LoadAsync();
                return;
            }

            // On later shows only a pending theme repaint is done; data is not fetched again here.
            if (_rebindStale)
            {
                _rebindStale = false;                                        // theme changed while hidden — repaint before it goes on screen
                Rebind();
            }
        }

        /// <summary>
        /// Full load: signals, then the derived window, then trades and income, then
        /// BeforeRebindAsync, then Rebind, with progress messages at each stage.
        /// </summary>
        protected async Task LoadAsync()
        {
            // A call made while any load is running is dropped, not queued, unlike a period
            // refresh.
            if (_loading)
            {
                return;
            }

            _loading = true;
            try
            {
                ShowLoadingMessage("Loading analytics data...");

                // One end time is taken up front so the trade and income queries share the same
                // window.
                var toUtc = DateTime.UtcNow;

                ShowLoadingMessage("Loading signals...");
                var signals = await Signals.GetAllSignalsAsync();
                // A null result from the tracker becomes an empty list, so later code never checks
                // for null.
                AllSignals = signals != null ? signals.ToList() : new List<AdvisorySignal>();

                Log.Emit(LogChannel.Info, "[Analytics] ISignalTracker returned " + AllSignals.Count + " signals.");

                // The window start must come after the signals are loaded, because the default
                // boundary is computed from them.
                var selectedFromUtc = GetSelectedFromUtc();
                var fromUtc = selectedFromUtc.HasValue
                    ? selectedFromUtc.Value
                    : GetLiveHistoryFrom(AllSignals, toUtc);

                // The full load caps history at two years before now; a selected start of three
                // years ago is moved up to two years ago.
                var maxHistoryFrom = toUtc.AddYears(-2);

                if (fromUtc < maxHistoryFrom) fromUtc = maxHistoryFrom;
                // A start in the future is pulled back to now, which yields an empty window, and
                // the income loader returns nothing for it.
                if (fromUtc > toUtc) fromUtc = toUtc;

                // The Period field logs the start time only when a period was selected; otherwise
                // it logs the word default.
                Log.Emit(LogChannel.Info,
                    "[Analytics] Period=" +
                    (selectedFromUtc.HasValue ? fromUtc.ToString("yyyy-MM-dd HH:mm:ss") : "default") +
                    " | From=" + fromUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                    " | To=" + toUtc.ToString("yyyy-MM-dd HH:mm:ss"));

                // Screens that skip trades get a fresh empty list rather than keeping the previous
                // load's records.
                if (LoadExecutedTrades)
                {
                    ShowLoadingMessage("Loading executed trades...");
                    var fills = await Positions.GetExecutedTradesAsync(fromUtc, toUtc);
                    AllFills = fills.ToList();
                    Log.Emit(LogChannel.Info, "[Analytics] IPositionTracker returned " + AllFills.Count + " executed-trade records.");
                }
                else
                {
                    AllFills = new List<ExecutedTrade>();
                    Log.Emit(LogChannel.Info, "[Analytics] Executed-trade history skipped for " + Title + ".");
                }

                if (LoadBinanceIncome)
                {
                    ShowLoadingMessage("Loading Binance income...");
                    // Income is fetched chunk by chunk and returned in time order; the diagnostics
                    // below only read it and do not change it.
                    AllIncome = await LoadIncomeChunkedAsync(fromUtc, toUtc);

                    // Diagnostics: compare fill-based PnL with the exchange income rows.
                    var filledRealized = AllIncome
                        .Where(x => x.Type == IncomeType.RealizedPnl)
                        .ToList();

                    // Commission and funding totals are plain sums of the amounts as stored, with
                    // their signs kept.
                    var diagnosticCommission =
                        AllIncome
                            .Where(x => x.Type == IncomeType.Commission)
                            .Sum(x => x.Amount);

                    var diagnosticFunding =
                        AllIncome
                            .Where(x => x.Type == IncomeType.Funding)
                            .Sum(x => x.Amount);

                    // Only filled trades that carry a realized PnL take part in the comparison, in
                    // time order to match the income rows.
                    var filledTradesWithPnl = AllFills
                        .Where(x => x.Filled && x.RealizedPnl.HasValue)
                        .OrderBy(x => x.TimeUtc)
                        .ToList();

                    var fillPnl =
                        filledTradesWithPnl
                            .Sum(x => x.RealizedPnl.Value);

                    var incomePnlRows =
                        AllIncome
                            .Where(x => x.Type == IncomeType.RealizedPnl)
                            .OrderBy(x => x.TimeUtc)
                            .ToList();

                    var incomePnl =
                        incomePnlRows
                            .Sum(x => x.Amount);

                    // Difference is fill PnL minus income PnL; fills summing to 120 against income
                    // rows summing to 118.5 log Difference=1.5.
                    Log.Emit(LogChannel.Info,
                        "[PNL-COMPARISON]" +
                        " FilledCloses=" +
                        filledTradesWithPnl.Count +
                        " | FillPnl=" +
                        fillPnl +
                        " | IncomeRows=" +
                        incomePnlRows.Count +
                        " | IncomePnl=" +
                        incomePnl +
                        " | Difference=" +
                        (fillPnl - incomePnl));

                    // One log line is written per qualifying fill and per income row, so log
                    // volume grows with the size of the window.
                    foreach (var fill in filledTradesWithPnl)
                    {
                        Log.Emit(LogChannel.Info,
                            "[PNL-FILL]" +
                            " " +
                            fill.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                            " | Action=" +
                            fill.Action +
                            " | PnL=" +
                            fill.RealizedPnl.Value);
                    }

                    foreach (var income in incomePnlRows)
                    {
                        Log.Emit(LogChannel.Info,
                            "[PNL-INCOME]" +
                            " " +
                            income.TimeUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                            " | PnL=" +
                            income.Amount);
                    }

                    // Diagnostics only: analytics must keep using app/signal fills.
                    var diagnosticGross =
                        filledRealized
                            .Sum(x => x.Amount);

                    // Net is gross realized plus commission plus funding, added as signed amounts:
                    // gross 50, commission −3 and funding −1 log Net=46.
                    Log.Emit(LogChannel.Info,
                        "[BINANCE-PNL-DIAGNOSTIC]" +
                        " IncomeRows=" + AllIncome.Count +
                        " | RealizedRows=" + filledRealized.Count +
                        " | Gross=" + diagnosticGross +
                        " | Commission=" + diagnosticCommission +
                        " | Funding=" + diagnosticFunding +
                        " | Net=" + (diagnosticGross + diagnosticCommission + diagnosticFunding));

                    Log.Emit(LogChannel.Info, "[Analytics] Binance returned " + AllIncome.Count + " income records.");
                }
                else
                {
                    AllIncome = new List<IncomeRecord>();
                    Log.Emit(LogChannel.Info, "[Analytics] Binance income history skipped for " + Title + ".");
                }

                ShowLoadingMessage("Preparing report...");
                // The subclass hook runs after all lists are filled and before Rebind, so it can
                // derive extra data from them.
                await BeforeRebindAsync();
                Rebind();
            }
            catch (Exception ex)
            {
                // Any failure in a fetch or in Rebind lands here; the lists may then hold a mix of
                // new and old data.
                Loaded = false;                                              // Loads again on the next visit.
                Log.Emit(LogChannel.Info, Title + " load: " + ex);
            }
            finally
            {
                // Cleared before the queued-refresh check below, or the refresh would see the flag
                // set and only queue itself again.
                _loading = false;
                HideLoading();
            }

            // A period change made during this load runs now, against the period selected at this
            // point.
            if (_periodRefreshPending)
            {
                _periodRefreshPending = false;
                await RefreshSelectedPeriodAsync();
            }
        }

        /// <summary>
        /// A plain await of LoadAsync, so it is also ignored while another load is running.
        /// </summary>
        protected async Task ReloadAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Reloads trades and income for the currently selected period and keeps the signals
        /// already loaded.
        /// </summary>
        protected async Task RefreshSelectedPeriodAsync()
        {
            if (_loading)
            {
                // Only a flag is set; the running load calls this method again when it finishes,
                // so several requests made meanwhile collapse into one refresh.
                _periodRefreshPending = true;
                return;
            }

            _loading = true;
            try
            {
                ShowLoadingMessage("Updating analytics period...");

                var toUtc = DateTime.UtcNow;
                var selectedFromUtc = GetSelectedFromUtc();
                // With no selected period, the default boundary comes from the signals of the last
                // full load.
                var fromUtc = selectedFromUtc.HasValue
                    ? selectedFromUtc.Value
                    : GetLiveHistoryFrom(AllSignals, toUtc);

                // This path caps history at one year rather than two, so a selected start eighteen
                // months back is moved up to twelve months.
                var maxHistoryFrom = toUtc.AddYears(-1);

                if (fromUtc < maxHistoryFrom) fromUtc = maxHistoryFrom;
                if (fromUtc > toUtc) fromUtc = toUtc;

                Log.Emit(LogChannel.Info,
                    "[Analytics] Period refresh" +
                    " | From=" + fromUtc.ToString("yyyy-MM-dd HH:mm:ss") +
                    " | To=" + toUtc.ToString("yyyy-MM-dd HH:mm:ss"));

                if (LoadExecutedTrades)
                {
                    ShowLoadingMessage("Loading executed trades...");
                    var fills = await Positions.GetExecutedTradesAsync(fromUtc, toUtc);
                    AllFills = fills.ToList();
                    Log.Emit(LogChannel.Info,
                        "[Analytics] Period refresh returned " + AllFills.Count + " executed-trade records.");
                }
                else
                {
                    // Screens that do not load trades or income still get both lists reset, as in
                    // the full load.
                    AllFills = new List<ExecutedTrade>();
                }

                if (LoadBinanceIncome)
                {
                    ShowLoadingMessage("Loading Binance income...");
                    AllIncome = await LoadIncomeChunkedAsync(fromUtc, toUtc);
                    Log.Emit(LogChannel.Info,
                        "[Analytics] Period refresh returned " + AllIncome.Count + " Binance income records.");
                }
                else
                {
                    AllIncome = new List<IncomeRecord>();
                }

                ShowLoadingMessage("Preparing report...");
                await BeforeRebindAsync();
                Rebind();
            }
            catch (Exception ex)
            {
                // Unlike the full load, a failure here leaves Loaded set, so the next show does
                // not reload.
                Log.Emit(LogChannel.Info, Title + " period refresh: " + ex);
            }
            finally
            {
                _loading = false;
                HideLoading();
            }

            // A request queued during this refresh triggers one more pass, repeated until no
            // request is left pending.
            if (_periodRefreshPending)
            {
                _periodRefreshPending = false;
                await RefreshSelectedPeriodAsync();
            }
        }

        /// <summary>
        /// No-op by default; overrides may do async work that Rebind depends on.
        /// </summary>
        protected virtual Task BeforeRebindAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Splits the window into pieces of at most six days, since the code comment notes the
        /// income endpoint limits each request to about seven days.
        /// </summary>
        private async Task<List<IncomeRecord>> LoadIncomeChunkedAsync(DateTime fromUtc, DateTime toUtc)
        {
            var result = new List<IncomeRecord>();

            // An empty or reversed window makes no calls at all.
            if (fromUtc >= toUtc)
            {
                return result;
            }

            const int chunkDays = 6; // Binance income endpoint allows 7d for most types. Use 6d to stay safe.

            var cursor = fromUtc;
            var chunk = TimeSpan.FromDays(chunkDays);

            // For a window from day 0 to day 14.5 this makes three calls: days 0 to 6, 6 to 12 and
            // 12 to 14.5.
            while (cursor < toUtc)
            {
                var end = cursor.Add(chunk);
                if (end > toUtc)
                {
                    end = toUtc;
                }

                var page = await Binance.GetIncomeHistoryAsync(cursor, end);
                // Null or empty pages are skipped, so a chunk with no data does not stop the loop.
                if (page != null && page.Count > 0)
                {
                    result.AddRange(page);
                }

                // The next chunk starts exactly where this one ended, so the chunks leave no gap
                // between them.
                cursor = end;
            }

            // The merged records are sorted by time so that callers get one ordered series.
            return result
                .OrderBy(x => x.TimeUtc)
                .ToList();
        }

        /// <summary>
        /// Picks the earliest creation time among signals from the last two years, or thirty days
        /// before the end time when none fits.
        /// </summary>
        protected DateTime GetLiveHistoryFrom(IReadOnlyList<AdvisorySignal> signals, DateTime toUtc)
        {
            var maxHistoryFrom = toUtc.AddYears(-2);

            // With no signals at all, the window falls back to the last thirty days.
            if (signals == null || signals.Count == 0)
            {
                return toUtc.AddDays(-30);
            }

            // Skips null signals, unset timestamps, signals older than two years and future-dated
            // ones; with signals at 90 and 10 days old it returns 90 days before toUtc.
            var firstCreated = signals
                .Where(x => x != null
                            && x.CreatedAtUtc != DateTime.MinValue
                            && x.CreatedAtUtc.Year > 1
                            && x.CreatedAtUtc >= maxHistoryFrom
                            && x.CreatedAtUtc <= toUtc)
                .Select(x => (DateTime?)x.CreatedAtUtc)
                .Min();

            // All signals filtered out, such as a single one three years old, give the same
            // thirty-day fallback.
            if (!firstCreated.HasValue)
            {
                return toUtc.AddDays(-30);
            }

            return firstCreated.Value;
        }

        // ---------- helpers ----------

        protected static MetricTone Tone(decimal v) { return v > 0 ? MetricTone.Positive : (v < 0 ? MetricTone.Negative : MetricTone.Neutral); }
        /// <summary>
        /// Both overloads map a value to a tone by its sign: above zero Positive, below zero
        /// Negative, exactly zero Neutral.
        /// </summary>
        protected static MetricTone Tone(double v) { return v > 0 ? MetricTone.Positive : (v < 0 ? MetricTone.Negative : MetricTone.Neutral); }
        /// <summary>
        /// One decimal place with a percent sign: 62.5 gives 62.5% and 7 gives 7.0%.
        /// </summary>
        protected static string Pct(double v) { return v.ToString("0.0") + "%"; }
        /// <summary>
        /// Every money amount in the clusters and report rows goes through this one formatter, so
        /// changing it changes all of that text.
        /// </summary>
        protected static string Signed(decimal v) { return Theme.Money(v, true, 2); }

        /// <summary>
        /// Shows a single column series; values and labels come from the same list in the same
        /// order, and a null label becomes an empty string.
        /// </summary>
        protected void BindColumns(LiveChartsHost host, List<SeriesPoint> pts, string name, bool signed, bool xLabels)
        {
            var p = Theme.Current;
            // Signed charts stroke with the theme's positive color, unsigned ones with its accent
            // color, while the fill is always the negative color.
            host.Show(ChartKind.Column, new List<ChartSeriesSpec>
            {
                new ChartSeriesSpec { Name = name, Values = pts.Select(x => x.Value).ToArray(), Labels = pts.Select(x => x.Label ?? "").ToArray(),
                                      Stroke = signed ? p.Positive : p.Accent, Fill = p.Negative, SignedColumns = signed }
            }, null, null, xLabels, false);
        }

        /// <summary>
        /// Shows a single line series; a point with no label is labelled by its time as month-day.
        /// </summary>
        protected void BindLine(LiveChartsHost host, List<SeriesPoint> pts, string name, Color stroke, int fillAlpha, double? yMin = null, double? yMax = null)
        {
            host.Show(ChartKind.Line, new List<ChartSeriesSpec>
            {
                new ChartSeriesSpec { Name = name, Values = pts.Select(x => x.Value).ToArray(), Labels = pts.Select(x => x.Label ?? x.TimeUtc.ToString("MM-dd")).ToArray(),
                                      Stroke = stroke, FillAlpha = fillAlpha, Thickness = 2f }
            }, yMin, yMax, false, false);
        }

        /// <summary>
        /// Builds the four headline clusters, with net realized PnL as the hero entry and its trade
        /// and win/loss counts beneath.
        /// </summary>
        protected List<LedgerCluster> BotTop(PerformanceSummary s)
        {
            var rail = new List<LedgerCluster>();
            rail.Add(new LedgerCluster
            {
                Label = "Net realized PnL",
                Value = Signed(s.NetRealizedPnl),
                Tone = Tone(s.NetRealizedPnl),
                Hero = true,
                Secondary = s.TotalTrades + " trades · " + s.Wins + " W / " + s.Losses + " L"
            });
            rail.Add(new LedgerCluster { Label = "Win rate", Value = Pct(s.WinRatePct), Secondary = "Expectancy " + Signed(s.Expectancy) + " per trade" });
            rail.Add(new LedgerCluster { Label = "Profit factor", Value = s.ProfitFactor.ToString("0.00"), Secondary = "Avg win " + Signed(s.AverageWin) + " · avg loss " + Signed(s.AverageLoss) });
            // Drawdown is always shown negative whatever the stored sign, so both −12.34 and 12.34
            // display as −12.3%.
            rail.Add(new LedgerCluster { Label = "Max drawdown", Value = "−" + Math.Abs(s.MaxDrawdownPct).ToString("0.0") + "%",
                Secondary = "ROI " + (s.RoiPct >= 0 ? "+" : "") + s.RoiPct.ToString("0.0") + "% on " + AnalyticsService.StartingBalance.ToString("0") + " start" });
            return rail;
        }

        /// <summary>
        /// Builds the twelve secondary clusters: period PnL, extremes, duration, streaks, ROI, long
        /// and short results, and the period.
        /// </summary>
        protected List<LedgerCluster> BotBottom(PerformanceSummary s)
        {
            // Each side takes its first matching direction entry; when a side has none, its
            // cluster shows a dash with neutral tone and no suffix.
            var dir = s.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Long);
            var shrt = s.ByDirection.FirstOrDefault(d => d.Direction == FuturesSide.Short);
            var rail = new List<LedgerCluster>
            {
                new LedgerCluster { Label = "Today", Value = Signed(s.TodayPnl), Tone = Tone(s.TodayPnl) },
                new LedgerCluster { Label = "7D", Value = Signed(s.SevenDayPnl), Tone = Tone(s.SevenDayPnl) },
                new LedgerCluster { Label = "30D", Value = Signed(s.ThirtyDayPnl), Tone = Tone(s.ThirtyDayPnl) },
                new LedgerCluster { Label = "Largest win", Value = Signed(s.LargestWin), Tone = MetricTone.Positive },
                new LedgerCluster { Label = "Largest loss", Value = Signed(s.LargestLoss), Tone = MetricTone.Negative },
                new LedgerCluster { Label = "Avg duration", Value = ((int)s.AverageDuration.TotalHours).ToString() + "h " + s.AverageDuration.Minutes + "m" },
                new LedgerCluster { Label = "Max consecutive wins", Value = s.MaxConsecutiveWins.ToString() },
                new LedgerCluster { Label = "Max consecutive losses", Value = s.MaxConsecutiveLosses.ToString() },
                new LedgerCluster { Label = "ROI", Value = (s.RoiPct >= 0 ? "+" : "") + s.RoiPct.ToString("0.0") + "%", Tone = Tone(s.RoiPct) },
                new LedgerCluster { Label = "LONG", Value = dir == null ? "—" : Signed(dir.Pnl),
                    Tone = dir == null ? MetricTone.Neutral : Tone(dir.Pnl), Suffix = dir == null ? null : "(" + Pct(dir.WinRatePct) + ")",
                    SuffixTone = dir == null ? MetricTone.Neutral : Tone(dir.Pnl) },
                new LedgerCluster { Label = "SHORT", Value = shrt == null ? "—" : Signed(shrt.Pnl),
                    Tone = shrt == null ? MetricTone.Neutral : Tone(shrt.Pnl), Suffix = shrt == null ? null : "(" + Pct(shrt.WinRatePct) + ")",
                    SuffixTone = shrt == null ? MetricTone.Neutral : Tone(shrt.Pnl) },
                new LedgerCluster { Label = "Period", Value = s.FromUtc.ToString("yyyy-MM-dd") + " → " + s.ToUtc.ToString("MM-dd") }
            };
            // Duration shows whole hours plus the minute component, so 1 day, 2 hours and 5
            // minutes shows as 26h 5m.
            return rail;
        }

        /// <summary>
        /// Builds plain-text report output: a title line, a 48-character rule, then each key padded
        /// to 30 characters followed by its value.
        /// </summary>
        protected static string ReportText(string title, IEnumerable<KeyValuePair<string, string>> rows)
        {
            var b = new StringBuilder();
            b.AppendLine("BridaVio Futures — " + title);
            b.AppendLine(new string('=', 48));
            foreach (var r in rows)
            {
                // PadRight never truncates, so a key of 30 or more characters is followed directly
                // by its value.
                b.AppendLine(r.Key.PadRight(30) + r.Value);
            }

            return b.ToString();
        }

        /// <summary>
        /// Turns each pair into a two-cell row in the Metric then Value order that KvColumns sets
        /// up.
        /// </summary>
        protected void SetKv(DataGridPanel grid, IEnumerable<KeyValuePair<string, string>> rows)
        {
            grid.SetRows(rows.Select(r => new object[] { r.Key, r.Value }));
        }

        /// <summary>
        /// Sets the two key/value columns at widths of 220 and 160 for SetKv rows.
        /// </summary>
        protected static void KvColumns(DataGridPanel grid)
        {
            grid.SetColumns(new[]
            {
                new GridColumn("Metric", "Metric", 220, GridColumnKind.Text, true),
                new GridColumn("Value", "Value", 160, GridColumnKind.Number, false)
            });
        }

        /// <summary>The Bot-performance key/value rows (also the report body).</summary>
        protected IEnumerable<KeyValuePair<string, string>> BotRows(PerformanceSummary s)
        {
            // A null summary yields no rows; as an iterator, the summary's fields are read only
            // when the rows are enumerated.
            if (s == null)
            {
                yield break;
            }

            yield return new KeyValuePair<string, string>("Period", s.FromUtc.ToString("yyyy-MM-dd") + " → " + s.ToUtc.ToString("yyyy-MM-dd"));
            yield return new KeyValuePair<string, string>("Closed trades", s.TotalTrades.ToString());
            yield return new KeyValuePair<string, string>("Wins / losses", s.Wins + " / " + s.Losses);
            yield return new KeyValuePair<string, string>("Win rate", Pct(s.WinRatePct));
            yield return new KeyValuePair<string, string>("Net realized PnL", Signed(s.NetRealizedPnl));
            // An infinite profit factor is shown as ∞ instead of the number format's text for
            // infinity.
            yield return new KeyValuePair<string, string>("Profit factor", double.IsPositiveInfinity(s.ProfitFactor) ? "∞" : s.ProfitFactor.ToString("0.00"));
            yield return new KeyValuePair<string, string>("Expectancy", Signed(s.Expectancy));
            yield return new KeyValuePair<string, string>("Average win / loss", Signed(s.AverageWin) + " / " + Signed(s.AverageLoss));
            yield return new KeyValuePair<string, string>("Largest win / loss", Signed(s.LargestWin) + " / " + Signed(s.LargestLoss));
            yield return new KeyValuePair<string, string>("Max drawdown", Math.Abs(s.MaxDrawdownPct).ToString("0.0") + "%");
            yield return new KeyValuePair<string, string>("ROI", s.RoiPct.ToString("0.0") + "%");
            yield return new KeyValuePair<string, string>("Average duration", ((int)s.AverageDuration.TotalHours).ToString() + "h " + s.AverageDuration.Minutes + "m");
            yield return new KeyValuePair<string, string>("Max consecutive wins / losses", s.MaxConsecutiveWins + " / " + s.MaxConsecutiveLosses);
            yield return new KeyValuePair<string, string>("Today / 7D / 30D", Signed(s.TodayPnl) + " / " + Signed(s.SevenDayPnl) + " / " + Signed(s.ThirtyDayPnl));

            // Each non-null direction entry adds one row named after the side in upper case, with
            // its trades, win rate and PnL.
            if (s.ByDirection != null)
            {
                foreach (var dir in s.ByDirection)
                {
                    if (dir != null)
                    {
                        yield return new KeyValuePair<string, string>(dir.Direction.ToString().ToUpperInvariant(),
                            dir.Trades + " trades · " + Pct(dir.WinRatePct) + " · " + Signed(dir.Pnl));
                    }
                }
            }

            // Each non-null confidence bucket adds a row in the same trades, win rate and PnL
            // layout.
            if (s.ByConfidence != null)
            {
                foreach (var b in s.ByConfidence)
                {
                    if (b != null)
                    {
                        yield return new KeyValuePair<string, string>("Confidence " + b.Bucket,
                            b.Trades + " trades · " + Pct(b.WinRatePct) + " · " + Signed(b.Pnl));
                    }
                }
            }
        }

        /// <summary>
        /// A shorter row set than BotRows: it labels PnL as realized, and has no ROI, no
        /// Today/7D/30D row and no direction or confidence rows.
        /// </summary>
        protected IEnumerable<KeyValuePair<string, string>> BinancePerformanceRows(PerformanceSummary p)
        {
            if (p == null)
            {
                yield break;
            }

            yield return new KeyValuePair<string, string>("Period", p.FromUtc.ToString("yyyy-MM-dd") + " → " + p.ToUtc.ToString("yyyy-MM-dd"));
            yield return new KeyValuePair<string, string>("Closed trades", p.TotalTrades.ToString());
            yield return new KeyValuePair<string, string>("Wins / losses", p.Wins + " / " + p.Losses);
            yield return new KeyValuePair<string, string>("Win rate", Pct(p.WinRatePct));
            yield return new KeyValuePair<string, string>("Realized PnL", Signed(p.NetRealizedPnl));
            yield return new KeyValuePair<string, string>("Profit factor", double.IsPositiveInfinity(p.ProfitFactor) ? "∞" : p.ProfitFactor.ToString("0.00"));
            yield return new KeyValuePair<string, string>("Expectancy", Signed(p.Expectancy));
            yield return new KeyValuePair<string, string>("Average win / loss", Signed(p.AverageWin) + " / " + Signed(p.AverageLoss));
            yield return new KeyValuePair<string, string>("Largest win / loss", Signed(p.LargestWin) + " / " + Signed(p.LargestLoss));
            yield return new KeyValuePair<string, string>("Max drawdown", Math.Abs(p.MaxDrawdownPct).ToString("0.0") + "%");
            yield return new KeyValuePair<string, string>("Average duration", ((int)p.AverageDuration.TotalHours).ToString() + "h " + p.AverageDuration.Minutes + "m");
            yield return new KeyValuePair<string, string>("Max consecutive wins / losses", p.MaxConsecutiveWins + " / " + p.MaxConsecutiveLosses);
        }

        /// <summary>
        /// Mixes exchange counters with performance rows; a null performance summary gives nothing
        /// even when exchange data exists.
        /// </summary>
        protected IEnumerable<KeyValuePair<string, string>> BinanceRows(BinanceSummary b, PerformanceSummary p)
        {
            if (p == null)
            {
                yield break;
            }

            // Without exchange data, only the performance rows remain, in the same order.
            if (b != null)
            {
                yield return new KeyValuePair<string, string>("Orders sent / filled / rejected", b.OrdersSent + " / " + b.OrdersFilled + " / " + b.OrdersRejected);
            }

            yield return new KeyValuePair<string, string>("Closed trades", p.TotalTrades.ToString());
            yield return new KeyValuePair<string, string>("Wins / losses", p.Wins + " / " + p.Losses);
            yield return new KeyValuePair<string, string>("Win rate", Pct(p.WinRatePct));
            yield return new KeyValuePair<string, string>("Net realized PnL", Signed(p.NetRealizedPnl));
            yield return new KeyValuePair<string, string>("Profit factor", p.ProfitFactor.ToString("0.00"));

            if (b != null)
            {
                yield return new KeyValuePair<string, string>("Commission", Signed(b.Commission));
                yield return new KeyValuePair<string, string>("Funding", Signed(b.Funding));
                yield return new KeyValuePair<string, string>("Execution success", Pct(b.ExecutionSuccessPct));
                yield return new KeyValuePair<string, string>("Signal to execution", Pct(b.SignalToExecutionPct));
                yield return new KeyValuePair<string, string>("Average entry slippage", b.AverageEntrySlippagePct.ToString("0.00") + "%");
            }

            yield return new KeyValuePair<string, string>("Max drawdown", Math.Abs(p.MaxDrawdownPct).ToString("0.0") + "%");
            yield return new KeyValuePair<string, string>("ROI (net)", p.RoiPct.ToString("0.0") + "%");
            yield return new KeyValuePair<string, string>("Largest win / loss", Signed(p.LargestWin) + " / " + Signed(p.LargestLoss));
        }

        /// <summary>
        /// Asks for a file path in a modal dialog owned by the screen's form; cancelling writes
        /// nothing and logs nothing.
        /// </summary>
        protected async Task SaveTextAsync(string fileName, string text)
        {
            using (var dlg = new SaveFileDialog { Filter = "Text|*.txt", FileName = fileName })
            {
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    // WriteAllText replaces any existing file at the chosen path.
                    System.IO.File.WriteAllText(dlg.FileName, text);
                    Log.Emit(LogChannel.Info, "Report exported to " + dlg.FileName);
                }
            }

            // All the work above runs synchronously, so the returned task is already complete when
            // the caller gets it.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Designer layout setup: it sets the control name and design size, and ResumeLayout(false)
        /// skips an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "AnalyticsScreenBase";
            Size = new Size(1856, 867);
            ResumeLayout(false);
        }
    }
}
