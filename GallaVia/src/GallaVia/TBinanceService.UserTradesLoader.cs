/*
 * Serves futures user trades for one symbol and time range from a per-symbol cache, falling back
 * to the exchange API, which it queries in windows of at most seven days and pages forward by
 * timestamp. A lookup first checks the cache under a lock, then takes a per-symbol semaphore and
 * checks again, so only one task loads a given symbol at a time. On a miss it loads the whole
 * range; otherwise it loads only the missing left or right side and, near the live edge with stale
 * data, reloads the recent window and replaces those rows. The income helpers apply the same
 * covering and freshness tests to income cache entries, keyed by income type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using MeldaNo.Logger;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Returns the trades whose Timestamp lies in startUtc to endUtc inclusive, sorted
        /// ascending, and returns an empty list for a blank symbol or an empty or reversed range.
        /// </summary>
        public async Task<List<BinanceFuturesUsdtTrade>> mGetAllUserTradesAsyncOldNNew(string symbol, DateTime startUtc, DateTime endUtc, CancellationToken ct, TimeSpan? freshness = null)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return [];

            if (startUtc >= endUtc)
                return [];

            // One freshness value overrides both settings: with 30 seconds, a cache ending 30
            // seconds before requestedTo still counts as covering it, and live-edge data loaded
            // more than 30 seconds ago counts as stale.
            var effectiveEndTolerance = freshness ?? UserTradesCacheEndTolerance;
            var effectiveLifetime = freshness ?? UserTradesCacheLifetime;

            var requestedFrom = startUtc;
            var requestedTo = endUtc;

            // Cache lesen
            UserTradesCacheEntry cached = null;
            lock (_userTradesCacheLock)
            {
                _userTradesCache.TryGetValue(symbol, out cached);

                if (cached != null)
                {
                    var containsRange = mUserTradesCacheContainsRange(cached, requestedFrom, requestedTo, effectiveEndTolerance);
                    var nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);
                    var liveEdgeFresh = mIsUserTradesLiveEdgeFresh(cached, effectiveLifetime);

                    // A hit needs the full range covered, and a fresh load time only when
                    // requestedTo is near now, so fully cached older ranges never expire here.
                    if (containsRange && (!nearLiveEdge || liveEdgeFresh))
                    {
                        TLogger.mLog(
                            $"[UserTradesCache] HIT Symbol={symbol} Requested={requestedFrom:yyyy-MM-dd HH:mm:ss} -> {requestedTo:yyyy-MM-dd HH:mm:ss} | Cached={cached.FromUtc:yyyy-MM-dd HH:mm:ss} -> {cached.ToUtc:yyyy-MM-dd HH:mm:ss}");

                        // The caller gets a new filtered list, not the list stored in the cache
                        // entry.
                        return cached.Rows
                            .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                            .OrderBy(x => x.Timestamp)
                            .ToList();
                    }
                }
            }

            // Pro Symbol serialisieren
            var gate = mGetUserTradesSemaphore(symbol);
            // The wait sits before the try, so a cancelled wait throws without reaching the
            // Release in finally, and Release only runs once the gate was actually taken.
            await gate.WaitAsync(ct);

            try
            {
                // Nochmal prüfen, vielleicht hat ein anderer Task während des Wartens geladen
                lock (_userTradesCacheLock)
                {
                    // Another task holding the gate may have stored this range while this one
                    // waited, so the check is repeated to avoid a duplicate API load.
                    _userTradesCache.TryGetValue(symbol, out cached);

                    if (cached != null)
                    {
                        var containsRange = mUserTradesCacheContainsRange(cached, requestedFrom, requestedTo, effectiveEndTolerance);
                        var nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);
                        var liveEdgeFresh = mIsUserTradesLiveEdgeFresh(cached, effectiveLifetime);

                        if (containsRange && (!nearLiveEdge || liveEdgeFresh))
                        {
                            TLogger.mLog(
                                $"[UserTradesCache] HIT AFTER WAIT Symbol={symbol} Requested={requestedFrom:yyyy-MM-dd HH:mm:ss} -> {requestedTo:yyyy-MM-dd HH:mm:ss}");

                            return cached.Rows
                                .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                                .OrderBy(x => x.Timestamp)
                                .ToList();
                        }
                    }
                }

                var existingRows = new List<BinanceFuturesUsdtTrade>();
                var cacheFrom = requestedFrom;
                var cacheTo = requestedTo;
                var cacheLoadedAt = DateTime.MinValue;

                lock (_userTradesCacheLock)
                {
                    if (_userTradesCache.TryGetValue(symbol, out cached))
                    {
                        // Rows are copied so the filtering and merging below never touch the
                        // stored entry outside the lock.
                        existingRows = cached.Rows.ToList();
                        cacheFrom = cached.FromUtc;
                        cacheTo = cached.ToUtc;
                        cacheLoadedAt = cached.LoadedAtUtc;
                    }
                }

                var newlyLoaded = new List<BinanceFuturesUsdtTrade>();

                // An entry with no rows is handled like a missing entry: the whole requested range
                // is loaded and becomes the new cached span.
                if (existingRows.Count == 0)
                {
                    TLogger.mLog(
                        $"[UserTradesCache] MISS Symbol={symbol} Load={requestedFrom:yyyy-MM-dd HH:mm:ss} -> {requestedTo:yyyy-MM-dd HH:mm:ss}");

                    var loaded = await mLoadAllUserTradesFromBinanceAsync(symbol, requestedFrom, requestedTo, ct);
                    newlyLoaded.AddRange(loaded);

                    cacheFrom = requestedFrom;
                    cacheTo = requestedTo;
                }
                else
                {
                    if (requestedFrom < cacheFrom)
                    {
                        TLogger.mLog(
                            $"[UserTradesCache] EXTEND LEFT Symbol={symbol} Load={requestedFrom:yyyy-MM-dd HH:mm:ss} -> {cacheFrom:yyyy-MM-dd HH:mm:ss}");

                        // The boundary instant cacheFrom is requested again here, so rows at that
                        // timestamp can appear in both lists until the merge below.
                        var loaded = await mLoadAllUserTradesFromBinanceAsync(symbol, requestedFrom, cacheFrom, ct);
                        newlyLoaded.AddRange(loaded);
                        cacheFrom = requestedFrom;
                    }

                    // The right side is loaded only past the tolerance: with cacheTo at 12:00, a
                    // one-minute tolerance and requestedTo at 12:00:30, nothing is loaded.
                    if (requestedTo > cacheTo.Add(effectiveEndTolerance))
                    {
                        var loaded = await mLoadAllUserTradesFromBinanceAsync(symbol, cacheTo, requestedTo, ct);
                        newlyLoaded.AddRange(loaded);
                        cacheTo = requestedTo;
                    }

                    // Live-Rand frisch nachholen, wenn der Bereich schon im Cache liegt
                    var nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);
                    var liveEdgeStale = (DateTime.UtcNow - cacheLoadedAt) > effectiveLifetime;
                    // This uses the entry read before any extension, so the refresh runs only when
                    // the right end was already covered; a right side just extended was loaded in
                    // this call.
                    var cachedRangeCovered = cached != null && mUserTradesCacheContainsRange(cached, cached.FromUtc, requestedTo, effectiveEndTolerance);

                    if (nearLiveEdge && liveEdgeStale && cachedRangeCovered)
                    {
                        // The refresh window is clamped to cacheFrom so it never reaches before
                        // the cached span.
                        var refreshFrom = requestedTo.Subtract(UserTradesLiveEdgeWindow);
                        if (refreshFrom < cacheFrom)
                            refreshFrom = cacheFrom;

                        TLogger.mLog(
                            $"[UserTradesCache] REFRESH LIVE EDGE Symbol={symbol} Load={refreshFrom:yyyy-MM-dd HH:mm:ss} -> {requestedTo:yyyy-MM-dd HH:mm:ss}");

                        var loaded = await mLoadAllUserTradesFromBinanceAsync(symbol, refreshFrom, requestedTo, ct);

                        // Nur das Live-Rand-Fenster aus dem Alt-Cache entfernen und ersetzen
                        existingRows = existingRows.Where(x => x.Timestamp < refreshFrom || x.Timestamp > requestedTo).ToList();
                        newlyLoaded.AddRange(loaded);

                        if (requestedTo > cacheTo)
                            cacheTo = requestedTo;
                    }
                }

                // Old and new rows are merged here, after the boundary overlaps of the left and
                // right loads.
                var merged = mDistinctUserTrades(existingRows.Concat(newlyLoaded));

                // LoadedAtUtc is set to now after any load, including a one-sided extension, so
                // the whole entry counts as freshly loaded.
                var entry = new UserTradesCacheEntry
                {
                    FromUtc = cacheFrom,
                    ToUtc = cacheTo,
                    LoadedAtUtc = DateTime.UtcNow,
                    Rows = merged
                };

                lock (_userTradesCacheLock)
                {
                    // The entry is replaced in one assignment under the lock, so readers see
                    // either the old entry or the new one.
                    _userTradesCache[symbol] = entry;
                }

                TLogger.mLog(
                    $"[UserTradesCache] STORED Symbol={symbol} Range={cacheFrom:yyyy-MM-dd HH:mm:ss} -> {cacheTo:yyyy-MM-dd HH:mm:ss} Rows={merged.Count}");

                return merged
                    .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                    .OrderBy(x => x.Timestamp)
                    .ToList();
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Splits startUtc to endUtc into windows of at most seven days and pages each with
        /// 1000-row requests, advancing the cursor past the newest returned timestamp (to it after a
        /// full page, so further trades sharing it are fetched). It throws
        /// InvalidOperationException on a failed response and OperationCanceledException when ct is
        /// cancelled between requests.
        /// </summary>
        public async Task<List<BinanceFuturesUsdtTrade>> mLoadAllUserTradesFromBinanceAsync(string symbol, DateTime startUtc, DateTime endUtc, CancellationToken ct)
        {
            var all = new List<BinanceFuturesUsdtTrade>();

            if (string.IsNullOrWhiteSpace(symbol))
                return all;

            if (startUtc >= endUtc)
                return all;

            var windowStart = startUtc;
            var maxWindow = TimeSpan.FromDays(7);

            while (windowStart < endUtc)
            {
                ct.ThrowIfCancellationRequested();

                // For a range from day 0 to day 10, the windows are day 0 to day 7, then day 7
                // plus 1 ms to day 10.
                var rangeEnd = windowStart.Add(maxWindow);
                if (rangeEnd > endUtc)
                    rangeEnd = endUtc;

                var cursor = windowStart;

                while (cursor < rangeEnd)
                {
                    ct.ThrowIfCancellationRequested();

                    var response = await client.UsdFuturesApi.Trading.GetUserTradesAsync(
                        symbol: symbol,
                        startTime: cursor,
                        endTime: rangeEnd,
                        limit: 1000,
                        ct: ct);

                    if (!response.Success)
                        throw new InvalidOperationException(
                            $"UserTrades failed. Symbol={symbol}, Start={cursor:O}, End={rangeEnd:O}, Error={response.Error}");

                    var rows = response.Data?.ToList() ?? new List<BinanceFuturesUsdtTrade>();
                    if (rows.Count == 0)
                        break;

                    all.AddRange(rows);

                    // If no returned trade is newer than the cursor, the cursor cannot advance, so
                    // the loop stops instead of requesting the same page forever.
                    var maxReturned = rows.Max(x => x.Timestamp);
                    if (maxReturned <= cursor)
                        break;

                    // Vorwärts weiter bis exakt zum Ende des Fensters
                    // A full page restarts at its newest timestamp; the Id dedupe below drops repeats.
                    cursor = rows.Count >= 1000 ? maxReturned : maxReturned.AddMilliseconds(1);
                }

                // The next window starts 1 ms later because trades at rangeEnd itself were already
                // requested in this window.
                windowStart = rangeEnd.AddMilliseconds(1);
            }

            // Doppelte IDs entfernen
            return all
                .GroupBy(x => x.Id)
                .Select(g => g.First())
                .OrderBy(x => x.Timestamp)
                .ToList();
        }

        /// <summary>
        /// Pages the whole range in one pass with no seven-day split, no cancellation check between
        /// pages, no removal of duplicate Ids and no final sort, and throws a plain Exception on
        /// failure.
        /// </summary>
        public async Task<List<BinanceFuturesUsdtTrade>> mGetAllUserTradesAsyncOldNew(string symbol, DateTime startUtc, DateTime endUtc, CancellationToken ct)
        {
            var all = new List<BinanceFuturesUsdtTrade>();
            var cursor = startUtc;

            while (cursor < endUtc)
            {
                var response = await client.UsdFuturesApi.Trading.GetUserTradesAsync(
                    symbol: symbol,
                    startTime: cursor,
                    endTime: endUtc,
                    limit: 1000,
                    ct: ct);

                if (!response.Success)
                    throw new Exception(response.Error?.Message ?? "UserTrades call failed");

                var rows = response.Data?.ToList() ?? new List<BinanceFuturesUsdtTrade>();
                if (rows.Count == 0)
                    break;

                all.AddRange(rows);

                var maxReturned = rows.Max(x => x.Timestamp);
                if (maxReturned <= cursor)
                    break;

                // A full page restarts at its newest timestamp, so further trades sharing it are
                // fetched; its rows at that timestamp are dropped here and come again.
                if (rows.Count >= 1000)
                    all.RemoveAll(x => x.Timestamp == maxReturned);
                cursor = rows.Count >= 1000 ? maxReturned : maxReturned.AddMilliseconds(1);
            }

            return all;
        }

        /// <summary>
        /// The lookup and insert share _incomeCacheLock, so concurrent callers for the same type
        /// always get the same semaphore, which admits one holder at a time.
        /// </summary>
        private SemaphoreSlim mGetIncomeSemaphore(IncomeType type)
        {
            lock (_incomeCacheLock)
            {
                if (!_incomeCacheSemaphores.TryGetValue(type, out var gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    _incomeCacheSemaphores[type] = gate;
                }

                return gate;
            }
        }

        /// <summary>
        /// A null entry is never covered; otherwise it must start at or before requestedFrom, and
        /// its end plus IncomeCacheEndTolerance must reach requestedTo.
        /// </summary>
        private static bool mIncomeCacheContainsRange(IncomeCacheEntry cached, DateTime requestedFrom, DateTime requestedTo)
        {
            if (cached == null)
                return false;

            var coversFrom = cached.FromUtc <= requestedFrom;
            var coversTo = cached.ToUtc.Add(IncomeCacheEndTolerance) >= requestedTo;

            return coversFrom && coversTo;
        }

        /// <summary>
        /// True when requestedTo is within IncomeLiveEdgeWindow before now or lies in the future.
        /// </summary>
        private static bool mIsNearIncomeLiveEdge(DateTime requestedTo)
        {
            var nowUtc = DateTime.UtcNow;
            var earliestLiveEdge = nowUtc.Subtract(IncomeLiveEdgeWindow);
            return requestedTo >= earliestLiveEdge;
        }

        /// <summary>
        /// A null entry counts as stale; otherwise the entry is fresh while its load time is at
        /// most IncomeCacheLifetime ago.
        /// </summary>
        private static bool mIsIncomeLiveEdgeFresh(IncomeCacheEntry cached)
        {
            if (cached == null)
                return false;

            return (DateTime.UtcNow - cached.LoadedAtUtc) <= IncomeCacheLifetime;
        }
    }
}
