/*
 * Gates new futures entries on recent market behaviour using 15-minute candles. EvaluateAsync
 * validates the request and fetches a contiguous window of BaselineDays baseline days plus the
 * last 24 hours. From these it derives relative volume and an exhaustion ratio E, the 24-hour move
 * against the stop distance. E at or above its threshold on below-threshold relative volume
 * returns Hold, otherwise Allow. A volume-quality Q and 4-hour momentum check only adds a warning,
 * and any other failure becomes an Error result that blocks the order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVio.Risk
{
    /// <summary>Continuous entry-risk gate: E exhaustion holds; Q+momentum only warns.</summary>
    public sealed class RiskGateSettings
    {
        /// <summary>
        /// E at or above this, together with relative volume below MaxRelativeVolumeForEHold, holds
        /// the entry.
        /// </summary>
        public decimal EThreshold { get; set; } = 0.80m;
        public decimal MaxRelativeVolumeForEHold { get; set; } = 2.00m;
        /// <summary>
        /// Q below this, together with a 4-hour directional return below MinDirectionalReturn4hPct,
        /// raises a warning only.
        /// </summary>
        public decimal QThreshold { get; set; } = 0.30m;
        /// <summary>
        /// In percentage points, since it is compared with a return already multiplied by 100.
        /// </summary>
        public decimal MinDirectionalReturn4hPct { get; set; } = 1.00m;
        /// <summary>
        /// The constructor accepts only 15, 96 and 16 for the candle settings; the evaluation also
        /// hardcodes 15-minute steps and 96 candles per day.
        /// </summary>
        public int CandleMinutes { get; set; } = 15;
        public int Recent24hCandles { get; set; } = 96;
        public int BaselineDays { get; set; } = 7;
        public int Momentum4hCandles { get; set; } = 16;
        public int MaxCandleLagMinutes { get; set; } = 30;
    }

    public sealed class FuturesCandle
    {
        public DateTime OpenTimeUtc { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        /// <summary>
        /// Summed for relative volume; zero is accepted for a candle but not for a whole window.
        /// </summary>
        public decimal BaseVolume { get; set; }
    }

    public sealed class NewEntryRiskRequest
    {
        public string Symbol { get; set; }
        public TradeDirection Direction { get; set; }
        public decimal ProposedEntryPrice { get; set; }
        public decimal HardStopPrice { get; set; }
        public DateTime DecisionTimeUtc { get; set; }
        public string CorrelationId { get; set; }
    }

    public sealed class RiskGateResult
    {
        public EntryRiskDecision Decision { get; internal set; }
        public AdvisoryStatus QAdvisory { get; internal set; }
        /// <summary>
        /// True for Hold and Error alike, so only Allow lets an order through.
        /// </summary>
        public bool BlockOrder => Decision != EntryRiskDecision.Allow;
        public decimal? E { get; internal set; }
        public decimal? RelativeVolume { get; internal set; }
        /// <summary>
        /// The 24-hour move and the stop distance are multiplied by 100 here, while E and relative
        /// volume stay plain ratios.
        /// </summary>
        public decimal? NetDirectional24hPct { get; internal set; }
        public decimal? StopDistancePct { get; internal set; }
        public decimal? QHighLow { get; internal set; }
        public decimal? DirectionalReturn4hPct { get; internal set; }
        public string Reason { get; internal set; }
        public string Warning { get; internal set; }
        public string CorrelationId { get; internal set; }
        public DateTime EvaluatedAtUtc { get; internal set; }
    }

    public sealed class RenlevexPreOrderRiskGate
    {
        private readonly IFuturesCandleProvider _provider;
        private readonly IRiskGateLogger _logger;
        private readonly RiskGateSettings _s;

        /// <summary>
        /// Runs the provider's cache test and logs any exception through the static logger instead
        /// of rethrowing.
        /// </summary>
        public async Task mTestCandleProvider()
        {
            try
            {
                await _provider.mTestRiskGateCandleCacheAsync();
            }
            catch (Exception ex)
            {
                MeldaNo.Logger.TLogger.mLog($"[RiskGateCache TEST ERROR] {ex}");
            }
        }
        public RenlevexPreOrderRiskGate(IFuturesCandleProvider provider, IRiskGateLogger logger, RiskGateSettings settings = null)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _s = settings ?? new RiskGateSettings();
            // Candle counts are fixed because the evaluation relies on 96 per day and 16 per four
            // hours; thresholds must be positive and the lag at least 15 minutes.
            if (_s.CandleMinutes != 15 || _s.Recent24hCandles != 96 || _s.BaselineDays < 1 ||
                _s.Momentum4hCandles != 16 || _s.EThreshold <= 0m || _s.MaxRelativeVolumeForEHold <= 0m ||
                _s.QThreshold <= 0m || _s.MinDirectionalReturn4hPct < 0m || _s.MaxCandleLagMinutes < 15)
            {
                throw new ArgumentException("Invalid risk-gate settings.");
            }
        }

        /// <summary>
        /// Asynchronous fail-closed evaluation. Provider/validation/logging failures block new entries.
        /// Existing positions must never call this method.
        /// </summary>
        public async Task<RiskGateResult> EvaluateAsync(NewEntryRiskRequest request, CancellationToken cancellationToken = default)
        {
            // Starts as Error with Q unavailable, so any path that does not finish the main block
            // still blocks the entry; the correlation id is read null-safely because validation
            // comes later.
            var result = new RiskGateResult { Decision = EntryRiskDecision.Error, QAdvisory = AdvisoryStatus.Unavailable, CorrelationId = request?.CorrelationId, EvaluatedAtUtc = DateTime.UtcNow };
            try
            {
                ValidateRequest(request);
                cancellationToken.ThrowIfCancellationRequested();
                DateTime decisionUtc = EnsureUtc(request.DecisionTimeUtc);
                // The candle still forming is excluded: a decision at 10:07 ends the window at
                // 10:00, and with seven baseline days the 768 candles start eight days earlier at
                // 10:00.
                DateTime endExclusive = FloorTo15Minutes(decisionUtc);
                int baselineCount = 96 * _s.BaselineDays;
                int totalCount = baselineCount + _s.Recent24hCandles;
                DateTime fromInclusive = endExclusive.AddMinutes(-15 * totalCount);
                // The provider result must match the expected contiguous grid exactly; any gap
                // throws and becomes an Error result.
                var candles = ValidateAndNormalize(await _provider.Get15MinuteCandlesAsync(request.Symbol, fromInclusive, endExclusive, cancellationToken).ConfigureAwait(false), fromInclusive, endExclusive, totalCount);
                DateTime lastCloseUtc = candles[candles.Count - 1].OpenTimeUtc.AddMinutes(15);
                if ((decisionUtc - lastCloseUtc).TotalMinutes > _s.MaxCandleLagMinutes)
                {
                    throw new InvalidOperationException("Market candles are stale.");
                }
                // The last 96 candles are the recent 24 hours; the preceding ones form the
                // baseline.
                var recent = candles.Skip(baselineCount).ToArray();
                var baselineWindow = candles.Take(baselineCount).ToArray();
                decimal recentVolume = recent.Sum(c => c.BaseVolume);
                decimal baselineTotalVolume = baselineWindow.Sum(c => c.BaseVolume);
                decimal baselineDailyAvg = baselineTotalVolume / _s.BaselineDays;
                if (baselineDailyAvg <= 0m || recentVolume <= 0m) { throw new InvalidOperationException("Invalid relative-volume denominator."); }
                // A baseline of 7,000 over seven days averages 1,000 a day, so a recent 1,500
                // gives 1.5 and a volume change of 50%.
                decimal relativeVolume = recentVolume / baselineDailyAvg;
                decimal volumeChangePct = (relativeVolume - 1m) * 100m;
                // The audit labels volumes BTC whatever the symbol.
                _logger.Info(
                    "[VOLUME-AUDIT] Symbol=" + request.Symbol + " " +
                    string.Format("DecisionUTC={0:O} ", decisionUtc) +
                    string.Format("BaselineFrom={0:O} ", baselineWindow.First().OpenTimeUtc) +
                    string.Format("BaselineTo={0:O} ", baselineWindow.Last().OpenTimeUtc) +
                    string.Format("RecentFrom={0:O} ", recent.First().OpenTimeUtc) +
                    string.Format("RecentTo={0:O} ", recent.Last().OpenTimeUtc) +
                    string.Format("BaselineCandles={0} ", baselineWindow.Length) +
                    string.Format("RecentCandles={0} ", recent.Length) +
                    string.Format("BaselineTotalBTC={0:F3} ", baselineTotalVolume) +
                    string.Format("BaselineDailyAvgBTC={0:F3} ", baselineDailyAvg) +
                    string.Format("Recent24hBTC={0:F3} ", recentVolume) +
                    string.Format("V={0:F6} ", relativeVolume) +
                    string.Format("VolumeChangePct={0:F2}%", volumeChangePct));
                // Measured from the first open to the last close and negated for shorts, so a move
                // in the trade's direction is positive.
                decimal netDirectional = (recent.Last().Close - recent.First().Open) / recent.First().Open;
                if (request.Direction == TradeDirection.Short) { netDirectional = -netDirectional; }
                decimal stopDistance = Math.Abs(request.ProposedEntryPrice - request.HardStopPrice) / request.ProposedEntryPrice;
                if (stopDistance <= 0m) { throw new InvalidOperationException("Stop distance must be positive."); }
                // A long with a 4% rise and a 5% stop gives 0.8; at the defaults that holds when
                // relative volume is below 2.0 and is allowed at 2.5.
                decimal e = netDirectional / stopDistance;
                result.E = e; result.RelativeVolume = relativeVolume; result.NetDirectional24hPct = netDirectional * 100m; result.StopDistancePct = stopDistance * 100m;
                bool eMandatory = e >= _s.EThreshold && relativeVolume < _s.MaxRelativeVolumeForEHold;
                result.Decision = eMandatory ? EntryRiskDecision.Hold : EntryRiskDecision.Allow;
                result.Reason = eMandatory ? "E exhaustion HOLD: E >= threshold AND relative volume < threshold." : "E exhaustion conditions not both met; entry permitted by risk gate.";

                // Q/momentum is advisory and must never override a mandatory HOLD.
                try
                {
                    // Q divides relative volume by the 24-hour high-low range in percent; 1.5 over
                    // a 6% range gives 0.25, under the default 0.30.
                    decimal high = recent.Max(c => c.High), low = recent.Min(c => c.Low), open24 = recent.First().Open;
                    decimal range24Pct = ((high - low) / open24) * 100m;
                    if (range24Pct <= 0m) { throw new InvalidOperationException("Invalid 24h high-low range."); }
                    decimal q = relativeVolume / range24Pct;
                    // The last 16 candles cover the final four hours.
                    var recent4h = recent.Skip(recent.Length - _s.Momentum4hCandles).ToArray();
                    decimal r4 = ((recent4h.Last().Close - recent4h.First().Open) / recent4h.First().Open) * 100m;
                    if (request.Direction == TradeDirection.Short) { r4 = -r4; }
                    result.QHighLow = q; result.DirectionalReturn4hPct = r4;
                    // Both must be weak for a warning, and the warning never changes Decision.
                    bool warning = q < _s.QThreshold && r4 < _s.MinDirectionalReturn4hPct;
                    result.QAdvisory = warning ? AdvisoryStatus.Warning : AdvisoryStatus.Normal;
                    if (warning)
                    {
                        result.Warning = "Q+4h warning: low volume quality and insufficient directional momentum. Monitor the entry closely; Q does not block the order.";
                        _logger.Warning(FormatLog(request, result, "Q_WARNING"));
                    }
                }
                catch (Exception qEx)
                {
                    // A failure here leaves the E decision in place and only marks Q unavailable.
                    result.QAdvisory = AdvisoryStatus.Unavailable;
                    result.Warning = "Q+4h unavailable: " + qEx.Message;
                    _logger.Warning(FormatLog(request, result, "Q_UNAVAILABLE"));
                }
                // Held entries log at warning level, allowed ones at info, with a separate event
                // name when Q warned.
                if (result.Decision == EntryRiskDecision.Hold) { _logger.Warning(FormatLog(request, result, "ENTRY_BLOCKED_E")); }
                else { _logger.Info(FormatLog(request, result, result.QAdvisory == AdvisoryStatus.Warning ? "ENTRY_ALLOWED_Q_MONITOR" : "ENTRY_ALLOWED")); }
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Validation, provider, data and logging failures inside the try all end here as a
                // blocking Error; cancellation is rethrown instead.
                result.Decision = EntryRiskDecision.Error;
                result.Reason = "Entry blocked: risk-gate evaluation failed: " + ex.Message;
                _logger.Error("ENTRY_BLOCKED_ERROR correlation=" + (result.CorrelationId ?? "n/a"), ex);
                return result;
            }
        }

        /// <summary>
        /// Rejects a missing request or symbol, non-positive prices, a stop on the wrong side for
        /// the direction, and an unset, non-UTC or more than one minute future decision time.
        /// </summary>
        private static void ValidateRequest(NewEntryRiskRequest r)
        {
            if (r == null) { throw new ArgumentNullException(nameof(r)); }
            if (string.IsNullOrWhiteSpace(r.Symbol)) { throw new ArgumentException("Symbol is required."); }
            if (r.ProposedEntryPrice <= 0m || r.HardStopPrice <= 0m) { throw new ArgumentException("Entry and stop must be positive."); }
            if (r.Direction == TradeDirection.Long && r.HardStopPrice >= r.ProposedEntryPrice) { throw new ArgumentException("LONG stop must be below entry."); }
            if (r.Direction == TradeDirection.Short && r.HardStopPrice <= r.ProposedEntryPrice) { throw new ArgumentException("SHORT stop must be above entry."); }
            if (r.DecisionTimeUtc == default(DateTime)) { throw new ArgumentException("Decision time is required."); }
            DateTime decisionUtc = EnsureUtc(r.DecisionTimeUtc);
            if (decisionUtc > DateTime.UtcNow.AddMinutes(1)) { throw new ArgumentException("Decision time cannot be in the future."); }
        }
        /// <summary>
        /// Local and Unspecified kinds are refused rather than converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime dt)
        {
            if (dt.Kind != DateTimeKind.Utc) { throw new ArgumentException("All timestamps must be DateTimeKind.Utc."); }
            return dt;
        }
        /// <summary>
        /// Subtracts the remainder past the last 15-minute boundary in ticks, so 10:07:30 becomes
        /// 10:00:00.
        /// </summary>
        private static DateTime FloorTo15Minutes(DateTime utc)
        {
            long ticks = TimeSpan.FromMinutes(15).Ticks;
            return new DateTime(utc.Ticks - (utc.Ticks % ticks), DateTimeKind.Utc);
        }
        /// <summary>
        /// After sorting, the count must match and each candle must sit at from plus i times 15
        /// minutes, before to; gaps, duplicates and misaligned or non-UTC times all throw.
        /// </summary>
        private static List<FuturesCandle> ValidateAndNormalize(IReadOnlyList<FuturesCandle> input, DateTime from, DateTime to, int expectedCount)
        {
            if (input == null) { throw new InvalidOperationException("Candle provider returned null."); }
            var ordered = input.OrderBy(c => c.OpenTimeUtc).ToList();
            if (ordered.Count != expectedCount) { throw new InvalidOperationException("Expected " + expectedCount +
                " contiguous candles, got " + ordered.Count + "."); }
            for (int i = 0; i < ordered.Count; i++)
            {
                var c = ordered[i];
                DateTime expected = from.AddMinutes(i * 15);
                if (c.OpenTimeUtc.Kind != DateTimeKind.Utc || c.OpenTimeUtc != expected || c.OpenTimeUtc >= to)
                { throw new InvalidOperationException("Missing, duplicate or misaligned candle at " + expected.ToString("O", CultureInfo.InvariantCulture)); }
                // Prices must be positive and high and low must enclose open and close; zero
                // volume passes.
                if (c.Open <= 0m || c.High <= 0m || c.Low <= 0m || c.Close <= 0m || c.BaseVolume < 0m ||
                    c.High < c.Low || c.High < Math.Max(c.Open, c.Close) || c.Low > Math.Min(c.Open, c.Close))
                { throw new InvalidOperationException("Invalid OHLCV candle at " + expected.ToString("O")); }
            }
            return ordered;
        }
        private static string FormatLog(NewEntryRiskRequest r, RiskGateResult g, string eventName)
        {
            // Up to four decimals in invariant culture; missing values print n/a.
            Func<decimal?, string> f = v => v.HasValue ? v.Value.ToString("0.####", CultureInfo.InvariantCulture) : "n/a";
            return eventName + " id=" + (r.CorrelationId ?? "n/a") + " symbol=" + r.Symbol + " dir=" + r.Direction +
                " E=" + f(g.E) + " V=" + f(g.RelativeVolume) + " Q=" + f(g.QHighLow) + " R4hPct=" + f(g.DirectionalReturn4hPct) +
                " decision=" + g.Decision + " qAdvisory=" + g.QAdvisory + " block=" + g.BlockOrder + " reason=" + (g.Reason ?? "n/a");
        }
    }
    /// <summary>
    /// Adds a fixed prefix per level and forwards to the three delegates given at construction, all
    /// required.
    /// </summary>
    public sealed class RenlevexRiskGateLogger : IRiskGateLogger
    {
        private readonly Action<string> _info;
        private readonly Action<string> _warning;
        private readonly Action<string, Exception> _error;

        public RenlevexRiskGateLogger(Action<string> info, Action<string> warning, Action<string, Exception> error)
        {
            _info = info ?? throw new ArgumentNullException(nameof(info));
            _warning = warning ?? throw new ArgumentNullException(nameof(warning));
            _error = error ?? throw new ArgumentNullException(nameof(error));
        }

        public void Info(string message) => _info("[RENLEVEX-RISK] " + message);
        public void Warning(string message) => _warning("[RENLEVEX-RISK][WARNING] " + message);
        public void Error(string message, Exception exception) => _error("[RENLEVEX-RISK][ERROR] " + message, exception);
    }
}
