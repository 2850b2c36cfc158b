/*
 * Returns futures income rows of one income type for a UTC range, serving them from a per-type
 * in-memory cache when the cached range covers the request and the live edge is fresh enough, and
 * otherwise loading only the missing parts from the exchange. mGetAllIncomeAsync reads the shared
 * _incomeCache under _incomeCacheLock, then takes a per-type semaphore so that only one caller
 * extends a given type's entry while others wait and check again. Loading goes through
 * mLoadAllIncomeFromBinanceAsync, which walks the range in seven-day windows and 1000-row pages,
 * and mDistinctIncome merges and orders the rows. mClearIncomeCache empties every entry, and
 * mGetAllIncomeAsyncOldNew3 does the same paged loading without touching the cache.
 */
using Binance.Net;
using Binance.Net.Enums;
using Binance.Net.Interfaces.Clients.UsdFuturesApi;
using Binance.Net.Objects;
using Binance.Net.Objects.Models.Futures;
using CryptoExchange.Net.Objects;
using MeldaNo.Logger;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using System.Threading;
using System.Threading.Tasks;

namespace GallaVia
{
    public partial class TBinanceService
    {
        /// <summary>
        /// Every path returns rows filtered to requestedFrom..requestedTo, inclusive at both ends,
        /// and sorted by Timestamp, whether they come from the cache or the network. The stored
        /// entry can span a wider range than any single request.
        /// </summary>
        public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncomeAsync(
                        IncomeType type,
                        DateTime startUtc,
                        DateTime endUtc,
                        CancellationToken ct)
        {
            // Nothing to load
            if (startUtc >= endUtc)
            {
                // An empty or inverted range returns a new empty list without reading the cache or
                // taking the semaphore.
                return new List<BinanceFuturesIncomeHistory>();
            }

            DateTime requestedFrom = startUtc;
            DateTime requestedTo = endUtc;

            // 1) Fast cache read without waiting for network
            {
                IncomeCacheEntry cached = null;

                // The lock guards only the dictionary lookup and the in-memory filtering. No await
                // happens inside it, because C# does not allow awaiting within a lock statement.
                lock (_incomeCacheLock)
                {
                    _incomeCache.TryGetValue(type, out cached);

                    if (cached != null)
                    {
                        bool cacheContainsRequestedRange = mIncomeCacheContainsRange(
                            cached,
                            requestedFrom,
                            requestedTo);

                        bool requestedLiveEdge = mIsNearIncomeLiveEdge(requestedTo);   // Is the requested end-date at the live edge?
                        bool liveEdgeFresh = mIsIncomeLiveEdgeFresh(cached);      // Was the live edge loaded recently enough by the cache getter?

                        // Use cache if:
                        // - cached range covers the requested date range,
                        //   AND
                        // - request is historical/completed, OR live edge is still fresh
                        if (cacheContainsRequestedRange && (!requestedLiveEdge || liveEdgeFresh))
                        {
                            TLogger.mLog(
                                "[IncomeCache] HIT " +
                                string.Format("Type={0} ", type) +
                                string.Format("Requested={0:yyyy-MM-dd HH:mm:ss}", requestedFrom) +
                                " -> " +
                                string.Format("{0:yyyy-MM-dd HH:mm:ss}", requestedTo) +
                                " | Cached=" +
                                string.Format("{0:yyyy-MM-dd HH:mm:ss}", cached.FromUtc) +
                                " -> " +
                                string.Format("{0:yyyy-MM-dd HH:mm:ss}", cached.ToUtc)
                            );

                            // Filtering runs while the lock is still held. ToList hands the caller
                            // a new list rather than the entry's Rows collection.
                            return cached.Rows
                                .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                                .OrderBy(x => x.Timestamp)
                                .ToList();
                        }
                    }
                }
            }

            // 2) Serialize access per IncomeType
            // So Only one task per Income type, others will wait until done
            SemaphoreSlim gate = mGetIncomeSemaphore(type);

            // If ct cancels the wait, the exception is thrown before the try block, so the finally
            // never releases a semaphore this call did not acquire.
            await gate.WaitAsync(ct);

            try
            {
                // 3) Re-check cache after waiting
                {
                    IncomeCacheEntry cached = null;

                    // Another caller may have filled or extended this type's entry while this one
                    // waited, so the same hit test runs again before any network call.
                    lock (_incomeCacheLock)
                    {
                        _incomeCache.TryGetValue(type, out cached);

                        if (cached != null)
                        {
                            bool cacheContainsRequestedRange = mIncomeCacheContainsRange(
                                cached,
                                requestedFrom,
                                requestedTo);

                            bool requestedLiveEdge = mIsNearIncomeLiveEdge(requestedTo);
                            bool liveEdgeFresh = mIsIncomeLiveEdgeFresh(cached);

                            if (cacheContainsRequestedRange && (!requestedLiveEdge || liveEdgeFresh))
                            {
                                TLogger.mLog(
                                    "[IncomeCache] HIT AFTER WAIT " +
                                    string.Format("Type={0} ", type) +
                                    string.Format("Requested={0:yyyy-MM-dd HH:mm:ss}", requestedFrom) +
                                    " -> " +
                                    string.Format("{0:yyyy-MM-dd HH:mm:ss}", requestedTo)
                                );

                                return cached.Rows
                                    .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                                    .OrderBy(x => x.Timestamp)
                                    .ToList();
                            }
                        }
                    }

                    // 4) Still not available -> extend cache here, not in parallel subtasks
                    List<BinanceFuturesIncomeHistory> existingRows = new List<BinanceFuturesIncomeHistory>();

                    DateTime cacheFrom = requestedFrom;
                    DateTime cacheTo = requestedTo;
                    DateTime cacheLoadedAt = DateTime.MinValue;

                    // The entry is copied into locals under the lock so the slow loading below
                    // needs no lock. Only the final store takes it again.
                    lock (_incomeCacheLock)
                    {
                        if (_incomeCache.TryGetValue(type, out cached))
                        {
                            // ToList copies the rows so the working set can be filtered and merged
                            // without altering the list held by the stored entry.
                            existingRows = cached.Rows.ToList();
                            cacheFrom = cached.FromUtc;
                            cacheTo = cached.ToUtc;
                            cacheLoadedAt = cached.LoadedAtUtc;
                        }
                    }

                    List<BinanceFuturesIncomeHistory> newlyLoaded =
                        new List<BinanceFuturesIncomeHistory>();

                    // An entry with no rows is treated like no entry at all. The whole requested
                    // range is loaded, and the bounds are reset to exactly the request.
                    if (existingRows.Count == 0)
                    {
                        TLogger.mLog(
                            "[IncomeCache] MISS " +
                            string.Format("Type={0} ", type) +
                            string.Format("Load={0:yyyy-MM-dd HH:mm:ss}", requestedFrom) +
                            " -> " +
                            string.Format("{0:yyyy-MM-dd HH:mm:ss}", requestedTo)
                        );

                        List<BinanceFuturesIncomeHistory> fullLoad =
                            await mLoadAllIncomeFromBinanceAsync(type, requestedFrom, requestedTo, ct);

                        newlyLoaded.AddRange(fullLoad);

                        cacheFrom = requestedFrom;
                        cacheTo = requestedTo;
                    }
                    else
                    {
                        // 4a) Missing older part
                        if (requestedFrom < cacheFrom)
                        {
                            // Only the gap from requestedFrom up to the cached start is fetched.
                            // For example, with the cache starting on day 10 and a request from
                            // day 3, only days 3 to 10 are loaded, and cacheFrom becomes day 3.
                            List<BinanceFuturesIncomeHistory> loadedOlder =
                                await mLoadAllIncomeFromBinanceAsync(type, requestedFrom, cacheFrom, ct);

                            newlyLoaded.AddRange(loadedOlder);
                            cacheFrom = requestedFrom;
                        }

                        // 4b) Missing newer part
                        if (requestedTo > cacheTo.Add(IncomeCacheEndTolerance))
                        {
                            // The newer gap is fetched only when requestedTo passes cacheTo by
                            // more than IncomeCacheEndTolerance, so a request ending slightly past
                            // the cached end causes no call. When the gap is fetched, it starts at
                            // cacheTo, not at the tolerance boundary.
                            List<BinanceFuturesIncomeHistory> loadedNewer =
                                await mLoadAllIncomeFromBinanceAsync(type, cacheTo, requestedTo, ct);

                            newlyLoaded.AddRange(loadedNewer);
                            cacheTo = requestedTo;
                        }

                        // 4c) Refresh ONLY live edge when cache is older than the cache lifetime
                        bool requestedLiveEdge = mIsNearIncomeLiveEdge(requestedTo);
                        // Freshness is the time elapsed since the entry was last stored, compared
                        // with IncomeCacheLifetime. It is measured on the copied LoadedAtUtc, not
                        // on anything in the rows.
                        bool cacheLiveEdgeFresh = (DateTime.UtcNow - cacheLoadedAt) <= IncomeCacheLifetime;

                        if (requestedLiveEdge &&
                            !cacheLiveEdgeFresh &&
                            mIncomeCacheContainsRange(cached, cached.FromUtc, requestedTo))
                        {
                            // The reload window reaches IncomeLiveEdgeWindow back from
                            // requestedTo. It is clamped so that it never starts before the
                            // cache's own start.
                            DateTime refreshFrom = requestedTo.Subtract(IncomeLiveEdgeWindow);
                            if (refreshFrom < cacheFrom)
                            {
                                refreshFrom = cacheFrom;
                            }

                            // After this load, cached rows at or after refreshFrom are dropped and
                            // the reloaded rows take their place. Rows whose values changed on the
                            // exchange therefore replace their stale copies instead of sitting
                            // beside them, which the exact-match dedupe would not do.
                            List<BinanceFuturesIncomeHistory> liveEdge =
                                await mLoadAllIncomeFromBinanceAsync(type, refreshFrom, cacheTo > requestedTo ? cacheTo : requestedTo, ct);

                            // Replace only the live-edge window in working rows
                            existingRows = existingRows
                                .Where(x => x.Timestamp < refreshFrom)
                                .ToList();

                            newlyLoaded.AddRange(liveEdge);

                            if (requestedTo > cacheTo)
                            {
                                cacheTo = requestedTo;
                            }
                        }
                    }

                    // Existing and new rows are merged here. mDistinctIncome collapses any exact
                    // repeats where a loaded gap meets a cached boundary, and it orders the result
                    // by Timestamp.
                    List<BinanceFuturesIncomeHistory> deduped = mDistinctIncome(
                            existingRows.Concat(newlyLoaded));

                    // LoadedAtUtc is set to now on every rebuild, including one that only added an
                    // older part. This restarts the freshness clock used by the live-edge checks.
                    IncomeCacheEntry newEntry = new IncomeCacheEntry
                    {
                        FromUtc = cacheFrom,
                        ToUtc = cacheTo,
                        LoadedAtUtc = DateTime.UtcNow,
                        Rows = deduped
                    };

                    lock (_incomeCacheLock)
                    {
                        // A whole new entry object replaces the old one. Readers under the lock
                        // therefore see either the previous entry or the new one, never a
                        // half-built mix.
                        _incomeCache[type] = newEntry;
                    }

                    return deduped
                        .Where(x => x.Timestamp >= requestedFrom && x.Timestamp <= requestedTo)
                        .OrderBy(x => x.Timestamp)
                        .ToList();
                }
            }
            finally
            {
                // Released in finally, so a failed or cancelled load still lets waiting callers of
                // the same type proceed. In that case the stored entry stays as it was.
                gate.Release();
            }
        }

        /// <summary>
        /// Fetches every row of one income type between startUtc and endUtc. It splits the range
        /// into windows of at most seven days and pages within each window. Any failed call throws
        /// and discards the rows already fetched by this call.
        /// </summary>
        private async Task<List<BinanceFuturesIncomeHistory>> mLoadAllIncomeFromBinanceAsync(
            IncomeType type,
            DateTime startUtc,
            DateTime endUtc,
            CancellationToken ct)
        {
            List<BinanceFuturesIncomeHistory> all = new List<BinanceFuturesIncomeHistory>();

            // No data requested for empty range
            if (startUtc >= endUtc)
            {
                return all;
            }

            // Maximum Binance window
            TimeSpan maxWindow = TimeSpan.FromDays(7);

            // For example, a 16-day range is requested as windows of 7, 7 and 2 days, each
            // starting exactly where the previous one ended.
            DateTime chunkStart = startUtc;

            // ---------------------------------------
            // LOOP over maximum 7 day windows
            // ---------------------------------------
            while (chunkStart < endUtc)
            {
                // Cancellation is checked before each window and each page, and ct is also passed
                // to the HTTP call itself.
                ct.ThrowIfCancellationRequested();

                // End of current chunk
                DateTime chunkEnd = chunkStart.Add(maxWindow);
                if (chunkEnd > endUtc)
                {
                    chunkEnd = endUtc;
                }

                DateTime cursor = chunkStart;

                // ===================================
                // PAGINATION INSIDE CURRENT CHUNK
                // ===================================
                while (cursor < chunkEnd)
                {
                    ct.ThrowIfCancellationRequested();

                    // Binance returns at most 1000 rows per page
                    int actualPageSize = 1000;

                    // Each page asks for rows from the cursor to the current window end, so a
                    // request never crosses a window boundary.
                    CryptoExchange.Net.Objects.WebCallResult<BinanceFuturesIncomeHistory[]> result =
                        await client.UsdFuturesApi.Account.GetIncomeHistoryAsync(
                            symbol: null,
                            incomeType: IncomeTypeHelper.ToApiString(type),
                            startTime: cursor,
                            endTime: chunkEnd,
                            skipCount: default,
                            limit: actualPageSize,             // Limit MUST always be 1000
                            receiveWindow: default,
                            ct: ct
                        );

                    if (!result.Success)
                    {
                        // An unsuccessful response aborts the whole load with the type, the page
                        // bounds and the library's error text. mGetAllIncomeAsync then stores
                        // nothing for this attempt.
                        throw new InvalidOperationException(
                            "IncomeHistory failed. " +
                            string.Format("Type={0}, ", type) +
                            string.Format("Start={0:O}, ", cursor) +
                            string.Format("End={0:O}, ", chunkEnd) +
                            string.Format("Error={0}", result.Error));
                    }

                    // A null Data is treated like an empty page.
                    List<BinanceFuturesIncomeHistory> page =
                        result.Data?.ToList() ?? new List<BinanceFuturesIncomeHistory>();

                    // No more rows
                    if (page.Count == 0)
                    {
                        break;
                    }

                    all.AddRange(page);

                    // If fewer rows existed than the limit,
                    // there are no remaining records in this API window.
                    if (page.Count < 1000)
                    {
                        break;
                    }

                    // ----------------------------------
                    // Move cursor to:
                    // newest returned timestamp
                    // so rows sharing it are not skipped;
                    // repeats are removed by mDistinctIncome
                    // ----------------------------------
                    DateTime lastTimestamp = page.Max(x => x.Timestamp);

                    // Stops paging this window when a full page's newest timestamp does not move
                    // past the cursor. Without this, the same page would be requested again and
                    // again.
                    if (lastTimestamp <= cursor)
                    {
                        break;
                    }

                    // For example, a full page whose newest row is at 12:00:00.500 moves the
                    // cursor to 12:00:00.500 for the next request.
                    cursor = lastTimestamp;
                }

                chunkStart = chunkEnd;
            }

            // Remove duplicates
            return mDistinctIncome(all);
        }
        /// <summary>
        /// Two rows count as the same when Timestamp, Income, Asset, Symbol and IncomeType all
        /// match. The first occurrence in input order is kept, and the result is ordered by
        /// Timestamp. For example, two identical funding rows for the same asset and symbol at the
        /// same instant collapse into one. A null input yields an empty list.
        /// </summary>
        private static List<BinanceFuturesIncomeHistory> mDistinctIncome(
                    IEnumerable<BinanceFuturesIncomeHistory> rows)
        {
            if (rows == null)
            {
                return new List<BinanceFuturesIncomeHistory>();
            }

            return rows
                .GroupBy(x => new
                {
                    x.Timestamp,
                    x.Income,
                    x.Asset,
                    x.Symbol,
                    x.IncomeType
                })
                .Select(g => g.First())
                .OrderBy(x => x.Timestamp)
                .ToList();
        }

        /// <summary>
        /// Drops every type's entry at once, so the next request for any type goes to the exchange.
        /// A load already holding a type's semaphore still stores its own entry when it finishes.
        /// </summary>
        private void mClearIncomeCache()
        {
            lock (_incomeCacheLock)
            {
                _incomeCache.Clear();
            }

            TLogger.mLog("[IncomeCache] Cleared.");
        }

        /// <summary>
        /// Loads the range straight from the exchange, using the same seven-day windows and
        /// 1000-row paging as mLoadAllIncomeFromBinanceAsync. It neither reads nor writes the cache
        /// and takes no per-type semaphore, so parallel calls each go to the network.
        /// </summary>
        public async Task<List<BinanceFuturesIncomeHistory>> mGetAllIncomeAsyncOldNew3(
                        IncomeType type,
                        DateTime startUtc,
                        DateTime endUtc,
                        CancellationToken ct)
        {
            List<BinanceFuturesIncomeHistory> all =
                new List<BinanceFuturesIncomeHistory>();

            // No data requested for empty range
            if (startUtc >= endUtc)
            {
                return all;
            }

            // Maximum Binance window
            TimeSpan maxWindow = TimeSpan.FromDays(7);

            // For example, a 10-day range is requested as a 7-day window followed by a 3-day
            // window.
            DateTime chunkStart = startUtc;

            // ---------------------------------------
            // LOOP over maximum 7 day windows
            // ---------------------------------------
            while (chunkStart < endUtc)
            {
                ct.ThrowIfCancellationRequested();

                // End of current chunk
                DateTime chunkEnd = chunkStart.Add(maxWindow);
                if (chunkEnd > endUtc)
                {
                    chunkEnd = endUtc;
                }

                DateTime cursor = chunkStart;

                // ===================================
                // PAGINATION INSIDE CURRENT CHUNK
                // ===================================
                while (cursor < chunkEnd)
                {
                    ct.ThrowIfCancellationRequested();

                    // Binance returns at most 1000 rows per page
                    int actualPageSize = 1000;

                    CryptoExchange.Net.Objects.WebCallResult<BinanceFuturesIncomeHistory[]> result =
                        await client.UsdFuturesApi.Account.GetIncomeHistoryAsync(
                            symbol: null,
                            incomeType: IncomeTypeHelper.ToApiString(type),
                            startTime: cursor,
                            endTime: chunkEnd,
                            skipCount: null,
                            limit: actualPageSize,             // Limit MUST always be 1000
                            receiveWindow: null,
                            ct: ct
                        );

                    // Any unsuccessful page throws, and the rows gathered so far in this call are
                    // lost with it.
                    if (!result.Success)
                    {
                        throw new InvalidOperationException(
                            "IncomeHistory failed. " +
                            $"Type={type}, " +
                            $"Start={cursor:O}, " +
                            $"End={chunkEnd:O}, " +
                            $"Error={result.Error}");
                    }

                    List<BinanceFuturesIncomeHistory> page =
                        result.Data?.ToList()
                        ?? new List<BinanceFuturesIncomeHistory>();

                    // No more rows
                    if (page.Count == 0)
                    {
                        break;
                    }

                    all.AddRange(page);

                    // If fewer rows existed than the limit,
                    // there are no remaining records in this API window.
                    if (page.Count < 1000)
                    {
                        break;
                    }

                    // ----------------------------------
                    // Move cursor to:
                    // newest returned timestamp
                    // so rows sharing it are not skipped;
                    // repeats are removed below
                    // ----------------------------------
                    DateTime lastTimestamp =
                        page.Max(x => x.Timestamp);

                    // Ends this window's paging when a full page does not advance past the cursor,
                    // which would otherwise repeat the same request without end.
                    if (lastTimestamp <= cursor)
                    {
                        break;
                    }

                    cursor = lastTimestamp;
                }

                // The next window begins at this window's end, and the loop stops once that
                // reaches endUtc.
                chunkStart = chunkEnd;
            }

            // ---------------------------------------
            // REMOVE ACTUAL DUPLICATES
            //
            // Business key:
            //
            // Timestamp
            // Income
            // Asset
            // Symbol
            // IncomeType
            // ---------------------------------------
            return all
                .GroupBy(x => new
                {
                    x.Timestamp,
                    x.Income,
                    x.Asset,
                    x.Symbol,
                    x.IncomeType
                })
                .Select(g => g.First())
                .OrderBy(x => x.Timestamp)
                .ToList();
        }
    } //Class
} //Namespace
