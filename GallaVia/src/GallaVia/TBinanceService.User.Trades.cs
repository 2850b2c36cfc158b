/*
 * Serves an account's futures trades for one symbol and time window from an in-memory per-symbol
 * cache, calling the exchange only for parts the cache lacks. A caller first checks the cache
 * under a shared lock. On a miss it waits on that symbol's own semaphore and checks again, then
 * fetches the left gap, the right gap, or a stale live-edge window. The new rows are merged with
 * the cached ones, removing duplicates by trade Id, and the whole entry is swapped in. Callers
 * always get a new list, filtered to the window and sorted by Timestamp.
 */
using Binance.Net.Clients;
using Binance.Net.Enums;
using Binance.Net.Objects.Models.Futures;
using Binance.Net.Objects.Models.Futures.Socket;
using CryptoExchange.Net;
using MeldaNo.Logger;
using Microsoft.ML.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GallaVia
{
	public partial class TBinanceService
	{
		/// <summary>
		/// Creates one semaphore per symbol on first use, under the cache lock, and reuses it
		/// afterwards, so every caller for that symbol shares the same gate and loads never
		/// overlap.
		/// </summary>
		SemaphoreSlim mGetUserTradesSemaphore(string symbol)
		{
			lock (_userTradesCacheLock)
			{
				if (!_userTradesSemaphores.TryGetValue(symbol, out var semaphore))
				{
					semaphore = new SemaphoreSlim(1, 1);
					_userTradesSemaphores[symbol] = semaphore;
				}

				return semaphore;
			}
		}
		/// <summary>
		/// The cache must start at or before the requested start, but its end may fall short by up
		/// to endTolerance. With cached.ToUtc at 12:00:00 and a 30 s tolerance, a request ending
		/// 12:00:20 counts as covered, because 12:00:30 &gt;= 12:00:20.
		/// </summary>
		static bool mUserTradesCacheContainsRange(
			UserTradesCacheEntry cached,
			DateTime requestedFrom,
			DateTime requestedTo,
			TimeSpan endTolerance)
		{
			if (cached == null)
			{
				return false;
			}

			// Cache may end slightly before now / selected range end.
			// That is acceptable because newest candles may not yet have trades included.
			if (cached.FromUtc <= requestedFrom)
			{
				return cached.ToUtc.Add(endTolerance) >= requestedTo;
			}

			return false;
		}

		/// <summary>
		/// Same test as above, with the UserTradesCacheEndTolerance constant as the tolerance.
		/// </summary>
		static bool mUserTradesCacheContainsRangeOld(
			UserTradesCacheEntry cached,
			DateTime requestedFrom,
			DateTime requestedTo)
		{
			if (cached == null)
			{
				return false;
			}

			// Cache may end slightly before now / selected range end.
			// That is acceptable because newest candles may not yet have trades included.
			if (cached.FromUtc <= requestedFrom)
			{
				return cached.ToUtc.Add(UserTradesCacheEndTolerance) >= requestedTo;
			}

			return false;
		}

		/// <summary>
		/// True when requestedTo is within UserTradesLiveEdgeWindow of the current UTC time, or
		/// later, where new trades can still arrive.
		/// </summary>
		static bool mIsNearUserTradesLiveEdge(DateTime requestedTo)
		{
			return requestedTo >= DateTime.UtcNow.Subtract(UserTradesLiveEdgeWindow);
		}

		/// <summary>
		/// The entry counts as fresh while its age since LoadedAtUtc is at most lifetime; the bound
		/// is inclusive.
		/// </summary>
		static bool mIsUserTradesLiveEdgeFresh(UserTradesCacheEntry cached, TimeSpan lifetime)
		{
			if (cached == null)
			{
				return false;
			}

			return DateTime.UtcNow - cached.LoadedAtUtc <= lifetime;
		}

		/// <summary>
		/// Same age test as above, with UserTradesCacheLifetime as the limit.
		/// </summary>
		static bool mIsUserTradesLiveEdgeFreshOld(UserTradesCacheEntry cached)
		{
			if (cached == null)
			{
				return false;
			}

			return DateTime.UtcNow - cached.LoadedAtUtc <= UserTradesCacheLifetime;
		}

		/// <summary>
		/// Keeps the first row seen for each Id, so the input order decides which copy survives,
		/// then sorts ascending by Timestamp. Null input gives an empty list.
		/// </summary>
		static List<BinanceFuturesUsdtTrade> mDistinctUserTrades(IEnumerable<BinanceFuturesUsdtTrade> rows)
		{
			if (rows == null)
			{
				return new List<BinanceFuturesUsdtTrade>();
			}

			return rows
				.GroupBy(x => x.Id)
				.Select(g => g.First())
				.OrderBy(x => x.Timestamp)
				.ToList();
		}

		/// <summary>
		/// Returns trades with startUtc &lt;= Timestamp &lt;= endUtc, sorted by time. A blank
		/// symbol or an empty or inverted window returns an empty list without touching the cache.
		/// </summary>
		public async Task<List<BinanceFuturesUsdtTrade>> mGetAllUserTradesAsync(
			string symbol,
			DateTime startUtc,
			DateTime endUtc,
			CancellationToken ct,
			TimeSpan? freshness = null)
		{
			if (string.IsNullOrWhiteSpace(symbol))
			{
				return new List<BinanceFuturesUsdtTrade>();
			}

			if (startUtc >= endUtc)
			{
				return new List<BinanceFuturesUsdtTrade>();
			}

			// A single freshness value, when given, overrides both the end tolerance and the
			// allowed cache age.
			TimeSpan effectiveEndTolerance = freshness ?? UserTradesCacheEndTolerance;
			TimeSpan effectiveLifetime = freshness ?? UserTradesCacheLifetime;

			DateTime requestedFrom = startUtc;
			DateTime requestedTo = endUtc;

			// --------------------------------------------------------
			// FAST PATH 1
			// --------------------------------------------------------
			UserTradesCacheEntry cached = null;

			// This first check takes only the lock and not the semaphore, so cache hits never wait
			// behind a running load. A hit needs the range covered and either a historical window
			// or a recently loaded entry.
			lock (_userTradesCacheLock)
			{
				_userTradesCache.TryGetValue(symbol, out cached);

				if (cached != null)
				{
					bool cacheContainsRange =
						mUserTradesCacheContainsRange(
							cached,
							requestedFrom,
							requestedTo,
							effectiveEndTolerance);

					bool nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);

					bool cacheFresh = mIsUserTradesLiveEdgeFresh(cached, effectiveLifetime);

					if (cacheContainsRange && (!nearLiveEdge || cacheFresh))
					{
						TLogger.mLog(
							"[UserTradesCache] HIT " +
							$"Symbol={symbol} " +
							$"Requested={requestedFrom:yyyy-MM-dd HH:mm:ss} -> " +
							$"{requestedTo:yyyy-MM-dd HH:mm:ss} | " +
							$"Cached={cached.FromUtc:yyyy-MM-dd HH:mm:ss} -> " +
							$"{cached.ToUtc:yyyy-MM-dd HH:mm:ss} | " +
							$"Freshness={effectiveLifetime.TotalSeconds:0}s");

						// Building the result inside the lock returns a new list, so callers never
						// share or mutate cached.Rows.
						return cached.Rows
							.Where(x =>
								x.Timestamp >= requestedFrom &&
								x.Timestamp <= requestedTo)
							.OrderBy(x => x.Timestamp)
							.ToList();
					}
				}
			}

			// --------------------------------------------------------
			// SERIALIZED LOAD for this specific symbol
			// --------------------------------------------------------
			SemaphoreSlim gate = mGetUserTradesSemaphore(symbol);

			// If ct cancels while waiting, this throws before the try block, so Release runs only
			// after the gate was really acquired.
			await gate.WaitAsync(ct);

			try
			{
				// --------------------------------------------------------
				// FAST PATH 2
				// Re-check cache after waiting for semaphore.
				// Another thread may have just loaded the range.
				// --------------------------------------------------------
				lock (_userTradesCacheLock)
				{
					// Another caller may have stored a wider or fresher entry while this one
					// waited; serving it here avoids a duplicate exchange request.
					_userTradesCache.TryGetValue(symbol, out cached);

					if (cached != null)
					{
						bool cacheContainsRange =
							mUserTradesCacheContainsRange(
								cached,
								requestedFrom,
								requestedTo,
								effectiveEndTolerance);

						bool nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);

						bool cacheFresh = mIsUserTradesLiveEdgeFresh(cached, effectiveLifetime);

						if (cacheContainsRange && (!nearLiveEdge || cacheFresh))
						{
							TLogger.mLog(
								"[UserTradesCache] HIT AFTER WAIT " +
								$"Symbol={symbol} " +
								$"Requested={requestedFrom:yyyy-MM-dd HH:mm:ss} -> " +
								$"{requestedTo:yyyy-MM-dd HH:mm:ss}");

							return cached.Rows
								.Where(x =>
									x.Timestamp >= requestedFrom &&
									x.Timestamp <= requestedTo)
								.OrderBy(x => x.Timestamp)
								.ToList();
						}
					}
				}

				// --------------------------------------------------------
				// LOAD NEEDED RANGE
				// --------------------------------------------------------
				List<BinanceFuturesUsdtTrade> existingRows = new List<BinanceFuturesUsdtTrade>();

				DateTime cacheFrom = requestedFrom;
				DateTime cacheTo = requestedTo;
				DateTime cacheLoadedAt = DateTime.MinValue;

				bool hadCache = false;

				lock (_userTradesCacheLock)
				{
					// Copies the rows and bounds of the current entry so the merge below works on
					// a snapshot and never edits the stored entry.
					if (_userTradesCache.TryGetValue(symbol, out cached) && cached != null)
					{
						hadCache = true;

						existingRows = cached.Rows != null
							? cached.Rows.ToList()
							: new List<BinanceFuturesUsdtTrade>();

						cacheFrom = cached.FromUtc;
						cacheTo = cached.ToUtc;
						cacheLoadedAt = cached.LoadedAtUtc;
					}
				}

				var newlyLoaded = new List<BinanceFuturesUsdtTrade>();

				if (!hadCache)
				{
					TLogger.mLog(
						$"[UserTradesCache] MISS " +
						$"Symbol={symbol} " +
						$"Load={requestedFrom:yyyy-MM-dd HH:mm:ss} -> " +
						$"{requestedTo:yyyy-MM-dd HH:mm:ss}");

					// With no entry at all, the exact requested window is fetched and becomes the
					// cache range.
					var loaded =
						await mLoadAllUserTradesFromBinanceAsync(
							symbol,
							requestedFrom,
							requestedTo,
							ct);

					newlyLoaded.AddRange(loaded);

					cacheFrom = requestedFrom;
					cacheTo = requestedTo;
				}
				else
				{
					// Extend cache on the left if needed.
					if (requestedFrom < cacheFrom)
					{
						TLogger.mLog(
							$"[UserTradesCache] EXTEND LEFT " +
							$"Symbol={symbol} " +
							$"Load={requestedFrom:yyyy-MM-dd HH:mm:ss} -> " +
							$"{cacheFrom:yyyy-MM-dd HH:mm:ss}");

						// Fetches only the gap from requestedFrom up to the old cache start. A
						// trade on the boundary may come back twice and is merged by Id later.
						var loaded =
							await mLoadAllUserTradesFromBinanceAsync(
								symbol,
								requestedFrom,
								cacheFrom,
								ct);

						newlyLoaded.AddRange(loaded);
						cacheFrom = requestedFrom;
					}

					// Extend cache on the right if needed.
					// Allow a small tolerance because chart range end often equals cache end.
					if (requestedTo > cacheTo.Add(effectiveEndTolerance))
					{
						TLogger.mLog(
							$"[UserTradesCache] EXTEND RIGHT " +
							$"Symbol={symbol} " +
							$"Load={cacheTo:yyyy-MM-dd HH:mm:ss} -> " +
							$"{requestedTo:yyyy-MM-dd HH:mm:ss} | " +
							$"Tolerance={effectiveEndTolerance.TotalSeconds:0}s");

						// The fetch starts at the old cache end, not at end plus tolerance, so no
						// gap is left. With a cache ending 12:00 and a 1-minute tolerance, a
						// request to 12:05 loads 12:00–12:05, while a request to 12:00:40 loads
						// nothing.
						var loaded =
							await mLoadAllUserTradesFromBinanceAsync(
								symbol,
								cacheTo,
								requestedTo,
								ct);

						newlyLoaded.AddRange(loaded);
						cacheTo = requestedTo;
					}

					// If the cache already reaches the requested end, but is near live edge and stale,
					// refresh a short live-edge window and merge.
					bool cacheContainsRangeForRefresh =
						cached != null &&
						cached.ToUtc.Add(effectiveEndTolerance) >= requestedTo;

					// The refresh below runs only when the old entry already reached the requested end.
					// After an extension in this call it is skipped, because the fresh fetch
					// already reaches requestedTo.
					bool nearLiveEdge = mIsNearUserTradesLiveEdge(requestedTo);

					bool cacheExpired =
						DateTime.UtcNow - cacheLoadedAt > effectiveLifetime;

					if (nearLiveEdge && cacheExpired && cacheContainsRangeForRefresh)
					{
						// Refreshes the last UserTradesLiveEdgeWindow before requestedTo, clamped
						// so it never starts before the cached range.
						DateTime refreshFrom = requestedTo.Subtract(UserTradesLiveEdgeWindow);

						if (refreshFrom < cacheFrom)
						{
							refreshFrom = cacheFrom;
						}

						var refreshed =
							await mLoadAllUserTradesFromBinanceAsync(
								symbol,
								refreshFrom,
								requestedTo,
								ct);

						// Cached rows inside the refresh window are dropped, so the freshly
						// fetched rows replace them rather than losing to the keep-first rule in
						// mDistinctUserTrades.
						existingRows = existingRows
							.Where(x => x.Timestamp < refreshFrom || x.Timestamp > requestedTo)
							.ToList();

						newlyLoaded.AddRange(refreshed);

						// cacheTo only ever moves forward.
						if (requestedTo > cacheTo)
						{
							cacheTo = requestedTo;
						}
					}
				}

				// Existing rows come first, so on a duplicate Id outside the refresh window the
				// cached copy is kept.
				List<BinanceFuturesUsdtTrade> allRows =
					mDistinctUserTrades(existingRows.Concat(newlyLoaded));

				// LoadedAtUtc is reset on every store, including stores that only extended the
				// range to the left.
				var newEntry = new UserTradesCacheEntry
				{
					FromUtc = cacheFrom,
					ToUtc = cacheTo,
					LoadedAtUtc = DateTime.UtcNow,
					Rows = allRows
				};

				lock (_userTradesCacheLock)
				{
					// The whole entry is replaced in one assignment; a caller still holding the
					// old entry keeps seeing its old rows.
					_userTradesCache[symbol] = newEntry;
				}

				TLogger.mLog(
					"[UserTradesCache] STORED " +
					$"Symbol={symbol} " +
					$"Range={cacheFrom:yyyy-MM-dd HH:mm:ss} -> " +
					$"{cacheTo:yyyy-MM-dd HH:mm:ss}" +
					$" Rows={allRows.Count}");

				// Both ends of the window are inclusive, matching the cache-hit paths above.
				return allRows
					.Where(x =>
						x.Timestamp >= requestedFrom &&
						x.Timestamp <= requestedTo)
					.OrderBy(x => x.Timestamp)
					.ToList();
			}
			finally
			{
				// Releases the symbol gate on success, exchange failure or cancellation during a
				// fetch, so the next waiter for the symbol can proceed.
				gate.Release();
			}
		}

	}
}
