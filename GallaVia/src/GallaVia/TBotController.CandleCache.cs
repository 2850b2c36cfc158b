/*
 * Loads exchange candles for a futures symbol and keeps them in memory so repeated strategy calls
 * avoid refetching. mGetCandlesForFutureAsync is the main path. It turns a candle count into a
 * lookback in hours and serves from a per-symbol-and-timeframe cache entry when that entry is
 * fresh and reaches far enough back. Otherwise, under a per-key semaphore, it loads the missing
 * older range, re-reads the recent edge, then merges and stores the result.
 * mEnsureRecentCandlesAsync keeps a separate single list refreshed on a plain age check. The
 * risk-gate methods fetch exact 15-minute windows with an exclusive end; the CSV export writes
 * them out, and the fast-drop check validates them as 768 contiguous candles before calling the
 * detector.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Binance.Net;
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Interfaces.Clients;
using CryptoExchange.Net;
using BridaVio.Advisory;
using MeldaNo.Logger;
using Newtonsoft.Json;
using System.Net.Http;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

namespace GallaVia
{
    public partial class TBotController
    {
        /// <summary>
        /// Refreshes the shared _recentCandles list only when it is empty or older than
        /// maxAgeMinutes. The list and its timestamp are not keyed by symbol or timeframe, so
        /// whichever call refreshed last decides their contents.
        /// </summary>
        public async Task mEnsureRecentCandlesAsync(string symbol, string timeframe, int hours = 24, int maxAgeMinutes = 3)
        {
            bool refresh = false;

            // The lock covers only the freshness check and the fetch runs outside it, so
            // concurrent callers that both see a stale list can each fetch.
            lock (_lockCandles)
            {
                if (_recentCandles.Count == 0)
                {
                    refresh = true;
                }
                else if ((DateTime.UtcNow - _lastCandleRefreshUtc).TotalMinutes > maxAgeMinutes)
                {
                    refresh = true;
                }
            }

            if (!refresh)
                return;

            try
            {
                DateTime endUtc    = DateTime.UtcNow;
                // The span fetched is hours multiplied by 30, so the default of 24 requests 720
                // hours, that is 30 days, ending now.
                DateTime startUtc  = endUtc.AddHours(-hours * 30);

                KlineInterval interval = TAdvisoryService.mToBinanceInterval(timeframe);

                var klines = await mGetHistoricalKlinesAsync(
                    symbol,
                    interval,
                    startUtc,
                    endUtc,
                    1500).ConfigureAwait(false);

                // Returning here leaves _lastCandleRefreshUtc untouched, so the next call sees the
                // list as stale again and retries.
                if (klines == null || klines.Count == 0)
                {
                    TLogger.mLog($"[CANDLES] No data returned for {symbol} {timeframe}");
                    return;
                }

                var candles = klines
                    .Select(k => new TCandle
                    {
                        Time   = k.OpenTime,
                        Open   = k.OpenPrice,
                        High   = k.HighPrice,
                        Low    = k.LowPrice,
                        Close  = k.ClosePrice,
                        Volume = k.Volume
                    })
                    .ToList();

                // The list and the timestamp are swapped together under the lock, so a reader
                // never sees a new list paired with the old time.
                lock (_lockCandles)
                {
                    _recentCandles = candles;
                    // The timestamp is taken after the fetch finishes, so the age window counts
                    // from when the data arrived, not from when the request started.
                    _lastCandleRefreshUtc = DateTime.UtcNow;
                }

                TLogger.mLog($"[CANDLES] Refreshed {candles.Count} candles for {symbol} {timeframe}");
            }
            catch (Exception ex)
            {
                // The refresh timestamp is also left as it was, so the next call retries the
                // fetch.
                TLogger.mLog("[CANDLES] Error refreshing candles: " + ex.Message);
                // _recentCandles remain unchanged
            }
        }

        /// <summary>
        /// Maps a timeframe string to minutes after trimming it and ignoring case, so " 4H " gives
        /// 240. Blank input and any string not listed, such as "1w", fall back to 15.
        /// </summary>
        private static int GetTimeframeMinutes(string timeframe)
        {
            // Expected examples:
            // 1m, 5m, 15m, 30m, 1h, 4h
            if (string.IsNullOrWhiteSpace(timeframe))
                return 15;

            switch (timeframe.Trim().ToLowerInvariant())
            {
                case "1m": return 1;
                case "3m": return 3;
                case "5m": return 5;
                case "15m": return 15;
                case "30m": return 30;
                case "1h": return 60;
                case "2h": return 120;
                case "4h": return 240;
                case "6h": return 360;
                case "12h": return 720;
                case "1d":
                case "24h":
                case "day":
                case "d":
                case "1day":
                    return 1440;
                default:
                    return 15;
            }
        }
        /// <summary>
        /// Converts a wanted candle count into whole hours of lookback with 10% slack, rounded up.
        /// For 400 candles on "15m": 400 × 15 × 1.10 = 6600 minutes, and 6600 / 60 = 110 hours.
        /// Regime lookbacks are capped at 2160 hours and others at 4320, so for "1d" the raw 10560
        /// hours becomes 4320, which covers only 180 daily candles.
        /// </summary>
        private static int GetLookbackHoursForMinCandles(string timeframe, int minCandles, bool isRegime)
        {
            // Zero or negative counts are treated as one candle, so the lookback is never zero.
            if (minCandles < 1)
                minCandles = 1;

            int tfMinutes = GetTimeframeMinutes(timeframe);

            // Some slack, then convert candles -> hours.
            int rawHours = (int)Math.Ceiling(
                (minCandles * tfMinutes * 1.10m) / 60m
            );

            if (rawHours < 1)
                rawHours = 1;

            // Regime is higher timeframe context, so allow more lookback, but still cap it.
            if (isRegime && rawHours > 24 * 90)
                rawHours = 24 * 90;   // 90 days

            if (!isRegime && rawHours > 24 * 180)
                rawHours = 24 * 180;  // 180 days

            return rawHours;
        }
        /// <summary>
        /// Builds the cache and semaphore key. Trimming and case folding make "btcusdt " with "15M"
        /// and "BTCUSDT" with "15m" share "USD-M-FUTURES|BTCUSDT|15m", and null parts become empty
        /// segments.
        /// </summary>
        private static string mCandleCacheKey(string symbol, string timeframe)
        {
            return $"USD-M-FUTURES|{(symbol ?? string.Empty).Trim().ToUpperInvariant()}|{(timeframe ?? string.Empty).Trim().ToLowerInvariant()}";
        }

        /// <summary>
        /// Returns the single semaphore for a key, creating it under _candleCacheLock so two
        /// callers never get different instances for the same key. Its count of 1 lets only one
        /// loader per key run at a time; the code here never removes entries.
        /// </summary>
        private SemaphoreSlim mGetCandleSemaphore(string key)
        {
            lock (_candleCacheLock)
            {
                if (!_candleCacheSemaphores.TryGetValue(key, out SemaphoreSlim sem))
                {
                    sem = new SemaphoreSlim(1, 1);
                    _candleCacheSemaphores[key] = sem;
                }
                return sem;
            }
        }
        
        /// <summary>
        /// Removes nulls, keeps one candle per open time and sorts ascending. GroupBy keeps input
        /// order within a group, so Last picks the latest occurrence. Callers put existing candles
        /// before new ones, so freshly fetched data wins over cached values for the same time.
        /// </summary>
        private static List<TCandle> mDistinctCandles(IEnumerable<TCandle> candles)
        {
            if (candles == null)
                return new List<TCandle>();

            return candles
                .Where(x => x != null)
                .GroupBy(x => x.Time)
                .Select(g => g.Last())
                .OrderBy(x => x.Time)
                .ToList();
        }
        /// <summary>
        /// Writes the 15-minute risk-gate candles for the window to a CSV in a desktop folder and
        /// returns the full path. The window must be UTC with fromUtc before toUtc, or the fetch
        /// throws; an empty result throws instead of writing a file.
        /// </summary>
        public async Task<string> mExportRiskGateCandlesToCsvAsync(string symbol, DateTime fromUtc, DateTime toUtc)
        {
            IReadOnlyList<BridaVio.Risk.FuturesCandle> candles = await mGetRiskGate15mCandlesAsync(symbol, fromUtc, toUtc, CancellationToken.None);
            if (candles == null || candles.Count == 0)
                throw new Exception("No Futures candles returned.");

            string desktopDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "RENLEVEX-Candles"
            );
            // CreateDirectory has no effect when the folder already exists, so repeated exports
            // reuse it.
            Directory.CreateDirectory(desktopDir);
            
            // The name carries only the symbol and the dates, and the writer opens with append set
            // to false, so a second export for the same symbol and days overwrites the first.
            string filePath = Path.Combine(
                desktopDir,
                $"{symbol}-15m-{fromUtc:yyyyMMdd}-{toUtc:yyyyMMdd}.csv"
            );
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                await writer.WriteLineAsync("OpenTimeUtc,Open,High,Low,Close,Volume");

                foreach (BridaVio.Risk.FuturesCandle k in candles.OrderBy(x => x.OpenTimeUtc))
                {
                    // Invariant culture keeps '.' as the decimal separator on every machine
                    // locale, so commas only ever separate fields.
                    string line = string.Join(",", new string[]
                    {
                        k.OpenTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                        k.Open.ToString(CultureInfo.InvariantCulture),
                        k.High.ToString(CultureInfo.InvariantCulture),
                        k.Low.ToString(CultureInfo.InvariantCulture),
                        k.Close.ToString(CultureInfo.InvariantCulture),
                        k.BaseVolume.ToString(CultureInfo.InvariantCulture)
                    });

                    await writer.WriteLineAsync(line);
                }
            }

            return filePath;
        }
        /// <summary>
        /// Checks for a sudden price drop using the 768 fifteen-minute candles that closed before
        /// decisionUtc. It throws rather than evaluate an incomplete or gapped series.
        /// </summary>
        public async Task<RenlevexFastDropResult> mEvaluateFastDropAsync(
    string symbol,
    DateTime decisionUtc,
    CancellationToken cancellationToken = default)
        {
            if (decisionUtc.Kind != DateTimeKind.Utc)
                throw new ArgumentException("decisionUtc must be UTC.");

            long intervalTicks = TimeSpan.FromMinutes(15).Ticks;
            // Floors decisionUtc to a 15-minute boundary, so 10:37:20 becomes 10:30:00. The candle
            // opening then is still forming; because this time is the exclusive end, the last
            // candle fetched opens at 10:15 and has closed.
            DateTime decisionClosedCandleOpenUtc = new DateTime(decisionUtc.Ticks - (decisionUtc.Ticks % intervalTicks), DateTimeKind.Utc);
            // 768 × 15 minutes is 192 hours, so in the example above the window starts exactly
            // eight days earlier, at 10:30.
            DateTime fromInclusive = decisionClosedCandleOpenUtc.AddMinutes(-768L * 15L);

            IReadOnlyList<BridaVio.Risk.FuturesCandle> rows =
                await mGetRiskGate15mCandlesAsync(symbol, fromInclusive, decisionClosedCandleOpenUtc, cancellationToken)
                    .ConfigureAwait(false);

            // A gap leaves too few candles and any surplus gives too many; either case stops the
            // check here.
            if (rows == null || rows.Count != 768)
            {
                throw new InvalidOperationException(
                    $"FastDrop requires exactly 768 Futures 15m candles.");
            }

            BridaVio.Risk.FuturesCandle[] ordered = rows.OrderBy(x => x.OpenTimeUtc).ToArray();
            // A correct count alone does not prove continuity, so each candle must open exactly 15
            // minutes after the one before, starting at fromInclusive. The first mismatch reports
            // the expected time.
            for (int i = 0; i < ordered.Length; i++)
            {
                DateTime expected = fromInclusive.AddMinutes(i * 15L);
                if (ordered[i].OpenTimeUtc != expected)
                {
                    throw new InvalidOperationException(
                        $"FastDrop candle gap or timestamp mismatch: {expected:O}");
                }
            }

            BridaVio.Risk.FuturesCandle[] candles = ordered;

            // The detector receives the candles mapped to its own type, together with the
            // unrounded decisionUtc.
            return RenlevexFastDropDetector.Evaluate(
                candles.Select(x => new RenlevexRiskCandle
                {
                    OpenTimeUtc = x.OpenTimeUtc,
                    Open = x.Open,
                    High = x.High,
                    Low = x.Low,
                    Close = x.Close,
                    BaseVolume = x.BaseVolume
                }).ToArray(),
                decisionUtc);
        }
        /// <summary>
        /// Fetches 15-minute candles whose open time lies in [fromUtcInclusive, toUtcExclusive),
        /// one per open time, sorted ascending. Both bounds must be UTC and in order, or an
        /// ArgumentException is thrown.
        /// </summary>
        public async Task<IReadOnlyList<BridaVio.Risk.FuturesCandle>> mGetRiskGate15mCandlesAsync(
            string symbol,
            DateTime fromUtcInclusive,
            DateTime toUtcExclusive,
            CancellationToken cancellationToken)
        {
            // The token is not passed to the fetch itself, so cancellation is observed only before
            // and after it.
            cancellationToken.ThrowIfCancellationRequested();

            if (fromUtcInclusive.Kind != DateTimeKind.Utc ||
                toUtcExclusive.Kind != DateTimeKind.Utc ||
                fromUtcInclusive >= toUtcExclusive)
            {
                throw new ArgumentException("Invalid UTC candle window.");
            }

            // Existing project helper takes inclusive endUtc.
            // Subtract 1 ms so a candle ending exactly at toUtcExclusive is not requested.
            DateTime endInclusiveUtc = toUtcExclusive.AddMilliseconds(-1);

            // Example: a window from 00:00 to 01:00 requests up to 00:59:59.999, and after
            // filtering keeps the candles opening at 00:00, 00:15, 00:30 and 00:45.
            var raw = await mGetHistoricalKlinesAsync(
                symbol,
                KlineInterval.FifteenMinutes,
                fromUtcInclusive,
                endInclusiveUtc,
                1500).ConfigureAwait(false);

            cancellationToken.ThrowIfCancellationRequested();

            // The result does not rely on the fetch bounds alone. The Where re-applies the
            // half-open window, and grouping by open time keeps the last duplicate.
            return raw
                .Where(k => k.OpenTime >= fromUtcInclusive && k.OpenTime < toUtcExclusive)
                .GroupBy(k => k.OpenTime)
                .Select(g => g.Last())
                .OrderBy(k => k.OpenTime)
                .Select(k => new BridaVio.Risk.FuturesCandle
                {
                    OpenTimeUtc = k.OpenTime,
                    Open = k.OpenPrice,
                    High = k.HighPrice,
                    Low = k.LowPrice,
                    Close = k.ClosePrice,
                    BaseVolume = k.Volume
                })
                .ToList();
        }
        /// <summary>
        /// Returns up to minCandles of the most recent candles, oldest first, from a cache shared
        /// by all callers for the same symbol and timeframe. It returns an empty list for a blank
        /// symbol or timeframe, and null when a first load returns nothing or any exception occurs,
        /// so callers must handle both.
        /// </summary>
        public async Task<List<TCandle>> mGetCandlesForFutureAsync(string symbol, string timeframe, int minCandles = 400, int maxAgeMinutes = 3, bool isRegime = false) 
        {
            try
            {
                if (string.IsNullOrWhiteSpace(symbol))
                    return new List<TCandle>();

                if (string.IsNullOrWhiteSpace(timeframe))
                    return new List<TCandle>();

                int hours = GetLookbackHoursForMinCandles(timeframe, minCandles, isRegime);

                DateTime requestedToUtc = DateTime.UtcNow;
                DateTime requestedFromUtc = requestedToUtc.AddHours(-hours);

                // The age limit is at least one minute, so a zero or negative maxAgeMinutes does
                // not disable the cache.
                TimeSpan maxAge = TimeSpan.FromMinutes(Math.Max(1, maxAgeMinutes));

                string key = mCandleCacheKey(symbol, timeframe);

                CandleCacheEntry entry = null;

                lock (_candleCacheLock)
                {
                    _candleCache.TryGetValue(key, out entry);

                    // A hit needs an entry that reaches back to the requested start, was loaded
                    // within maxAge and is not empty. ToUtc is not checked; freshness comes only
                    // from LoadedAtUtc.
                    if (entry != null &&
                        entry.FromUtc <= requestedFromUtc &&
                        (DateTime.UtcNow - entry.LoadedAtUtc) <= maxAge &&
                        entry.Candles != null &&
                        entry.Candles.Count > 0)
                    {
                        // Takes the newest minCandles not after now and re-sorts them oldest
                        // first.
                        var hit = entry.Candles
                            .Where(x => x.Time <= requestedToUtc)
                            .OrderByDescending(x => x.Time)
                            .Take(minCandles)
                            .OrderBy(x => x.Time)
                            .ToList();

                        TLogger.mLog(
                            $"[CandleCache] HIT " +
                            $"Symbol={symbol} TF={timeframe} " +
                            $"Candles={hit.Count} " +
                            $"Age={(DateTime.UtcNow - entry.LoadedAtUtc).TotalSeconds:0}s");

                        return hit;
                    }
                }

                // The cache lock is never held across an await. Instead, the per-key semaphore
                // lets only one caller load a given key while the others wait.
                SemaphoreSlim gate = mGetCandleSemaphore(key);
                await gate.WaitAsync();

                try
                {
                    // Checks again after the wait, because the caller that held the semaphore may
                    // have just stored a fresh entry; this avoids a second fetch.
                    lock (_candleCacheLock)
                    {
                        _candleCache.TryGetValue(key, out entry);

                        if (entry != null &&
                            entry.FromUtc <= requestedFromUtc &&
                            (DateTime.UtcNow - entry.LoadedAtUtc) <= maxAge &&
                            entry.Candles != null &&
                            entry.Candles.Count > 0)
                        {
                            var hit = entry.Candles
                                .Where(x => x.Time <= requestedToUtc)
                                .OrderByDescending(x => x.Time)
                                .Take(minCandles)
                                .OrderBy(x => x.Time)
                                .ToList();

                            TLogger.mLog(
                                $"[CandleCache] HIT AFTER WAIT " +
                                $"Symbol={symbol} TF={timeframe} " +
                                $"Candles={hit.Count}");

                            return hit;
                        }
                    }

                    bool existingEntryFound = false;
                    DateTime cacheFromUtc = requestedFromUtc;
                    DateTime cacheToUtc = requestedToUtc;
                    List<TCandle> existingCandles = new List<TCandle>();

                    lock (_candleCacheLock)
                    {
                        if (_candleCache.TryGetValue(key, out entry) && entry != null)
                        {
                            existingEntryFound = true;
                            cacheFromUtc = entry.FromUtc;
                            cacheToUtc = entry.ToUtc;

                            // ToList copies the cached list, so it can be filtered outside the
                            // lock without changing the stored entry.
                            existingCandles = entry.Candles != null
                                ? entry.Candles.ToList()
                                : new List<TCandle>();
                        }
                    }

                    KlineInterval tf = TAdvisoryService.mToBinanceInterval(timeframe);

                    List<TCandle> newlyLoaded = new List<TCandle>();

                    // With no entry at all, the whole requested range is fetched in one call.
                    if (!existingEntryFound)
                    {
                        TLogger.mLog(
                            $"[CandleCache] MISS " +
                            $"Symbol={symbol} TF={timeframe} " +
                            $"From={requestedFromUtc:yyyy-MM-dd HH:mm:ss} " +
                            $"To={requestedToUtc:yyyy-MM-dd HH:mm:ss}");

                        var klines = await mGetHistoricalKlinesAsync(
                            symbol,
                            tf,
                            requestedFromUtc,
                            requestedToUtc,
                            1500).ConfigureAwait(false);

                        if (klines == null || klines.Count == 0)
                        {
                            TLogger.mLog("[CANDLES] No data for " + symbol + " " + timeframe);
                            // Returning inside the try still runs the finally, so the semaphore is
                            // released.
                            return null;
                        }

                        newlyLoaded = klines.Select(k => new TCandle
                        {
                            Time = k.OpenTime,
                            Open = k.OpenPrice,
                            High = k.HighPrice,
                            Low = k.LowPrice,
                            Close = k.ClosePrice,
                            Volume = k.Volume
                        }).ToList();

                        cacheFromUtc = requestedFromUtc;
                        cacheToUtc = requestedToUtc;
                    }
                    else
                    {
                        // When the stored entry starts later than needed, only the older gap
                        // between the requested start and the current entry start is fetched.
                        if (requestedFromUtc < cacheFromUtc)
                        {
                            TLogger.mLog(
                                $"[CandleCache] EXTEND LEFT " +
                                $"Symbol={symbol} TF={timeframe} " +
                                $"From={requestedFromUtc:yyyy-MM-dd HH:mm:ss} " +
                                $"To={cacheFromUtc:yyyy-MM-dd HH:mm:ss}");

                            var left = await mGetHistoricalKlinesAsync(
                                symbol,
                                tf,
                                requestedFromUtc,
                                cacheFromUtc,
                                1500).ConfigureAwait(false);

                            if (left != null)
                            {
                                newlyLoaded.AddRange(left.Select(k => new TCandle
                                {
                                    Time = k.OpenTime,
                                    Open = k.OpenPrice,
                                    High = k.HighPrice,
                                    Low = k.LowPrice,
                                    Close = k.ClosePrice,
                                    Volume = k.Volume
                                }));
                            }

                            cacheFromUtc = requestedFromUtc;
                        }

                        // The newest part of the stored data is fetched again from a start chosen
                        // by mGetCandleRefreshFrom. This replaces recent candles even when the
                        // entry already covers the range.
                        DateTime refreshFromUtc = mGetCandleRefreshFrom(
                            timeframe,
                            requestedToUtc,
                            cacheFromUtc);

                        TLogger.mLog(
                            $"[CandleCache] REFRESH EDGE " +
                            $"Symbol={symbol} TF={timeframe} " +
                            $"From={refreshFromUtc:yyyy-MM-dd HH:mm:ss} " +
                            $"To={requestedToUtc:yyyy-MM-dd HH:mm:ss}");

                        var edge = await mGetHistoricalKlinesAsync(
                            symbol,
                            tf,
                            refreshFromUtc,
                            requestedToUtc,
                            1500).ConfigureAwait(false);

                        if (edge != null)
                        {
                            // Cached candles at or after the refresh point are dropped only when
                            // the edge fetch returned a list, and are replaced by what it
                            // returned; on null they stay.
                            existingCandles = existingCandles
                                .Where(x => x.Time < refreshFromUtc)
                                .ToList();

                            newlyLoaded.AddRange(edge.Select(k => new TCandle
                            {
                                Time = k.OpenTime,
                                Open = k.OpenPrice,
                                High = k.HighPrice,
                                Low = k.LowPrice,
                                Close = k.ClosePrice,
                                Volume = k.Volume
                            }));
                        }

                        cacheToUtc = requestedToUtc;
                    }

                    // Existing candles come first in the concatenation, so mDistinctCandles keeps
                    // the newly loaded version of any duplicate time.
                    List<TCandle> merged = mDistinctCandles(existingCandles.Concat(newlyLoaded));

                    // Drops anything older than the entry's recorded start, so FromUtc matches the
                    // oldest data kept.
                    merged = merged
                        .Where(x => x.Time >= cacheFromUtc)
                        .OrderBy(x => x.Time)
                        .ToList();

                    // A new entry object replaces the old one, so a list taken from the previous
                    // entry is not changed.
                    CandleCacheEntry cacheEntry = new CandleCacheEntry
                    {
                        FromUtc = cacheFromUtc,
                        ToUtc = cacheToUtc,
                        LoadedAtUtc = DateTime.UtcNow,
                        Candles = merged
                    };

                    lock (_candleCacheLock)
                    {
                        _candleCache[key] = cacheEntry;
                    }

                    // Uses the same selection as a cache hit, so callers get the same shape
                    // whether the data was cached or fetched.
                    List<TCandle> candles = merged
                        .Where(x => x.Time <= requestedToUtc)
                        .OrderByDescending(x => x.Time)
                        .Take(minCandles)
                        .OrderBy(x => x.Time)
                        .ToList();

                    TLogger.mLog(
                        $"[CANDLES] {symbol} TF={timeframe} " +
                        $"Candles={candles.Count} " +
                        $"LookbackHours={hours}");

                    return candles;
                }
                finally
                {
                    gate.Release();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null; the inner finally has already released
                // the semaphore.
                TLogger.mLog("[CANDLES] Error: " + ex.Message);
                return null;
            }
        }
    }
}
