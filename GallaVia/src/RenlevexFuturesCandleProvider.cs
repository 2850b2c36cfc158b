/*
 * Fetches, validates and caches 15-minute futures candle history per symbol for the risk gate.
 * Get15MinuteCandlesAsync checks that the UTC range is whole 15-minute steps. Under one async lock
 * it either returns the cached list for that exact range or calls the injected risk-gate delegate,
 * sorts the result and requires one candle at each expected open time before caching it read-only.
 * The cache keeps one range per symbol, so a new range replaces the old one.
 * mTestRiskGateCandleCacheAsync requests the same eight-day range twice and logs whether the
 * second call returned the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BridaVio.Advisory;
using BridaVio.Risk;
using System.Threading;
using System.Threading.Tasks;

public sealed class RenlevexFuturesCandleProvider : IFuturesCandleProvider
{
    private readonly Func<string, string, int, int, bool, Task<List<TCandle>>> _getCandles;
    private Func<string, DateTime, DateTime, CancellationToken, Task<IReadOnlyList<FuturesCandle>>> _getRiskGateCandles;

    public RenlevexFuturesCandleProvider(
        Func<string, string, int, int, bool, Task<List<TCandle>>> getCandles,
        Func<string, DateTime, DateTime, CancellationToken, Task<IReadOnlyList<FuturesCandle>>> getRiskGateCandles)
    {
        _getCandles = getCandles ?? throw new ArgumentNullException(nameof(getCandles));
        _getRiskGateCandles = getRiskGateCandles ?? throw new ArgumentNullException(nameof(getRiskGateCandles));
    }
    /// <summary>
    /// Keeps only the exact range last fetched for a symbol.
    /// </summary>
    private sealed class RiskGateCandleCacheEntry
    {
        public DateTime FromUtc { get; set; }
        public DateTime ToUtc { get; set; }
        public IReadOnlyList<FuturesCandle> Candles { get; set; }
    }

    /// <summary>
    /// Has a single permit shared by all symbols, so a fetch for one symbol makes callers for every
    /// other symbol wait until it ends.
    /// </summary>
    private readonly SemaphoreSlim _riskGateCacheLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Case-insensitive, though keys are also upper-cased before use.
    /// </summary>
    private readonly Dictionary<string, RiskGateCandleCacheEntry> _riskGateCandleCache =
    new Dictionary<string, RiskGateCandleCacheEntry>(StringComparer.OrdinalIgnoreCase);

    public async Task mTestRiskGateCandleCacheAsync()
    {
        DateTime now = DateTime.UtcNow;

        // Floors the current UTC time to its 15-minute boundary and drops the seconds.
        DateTime endExclusive = new DateTime(
            now.Year,
            now.Month,
            now.Day,
            now.Hour,
            (now.Minute / 15) * 15,
            0,
            DateTimeKind.Utc);

        // 96 candles per day times 8 days is 768 candles, or 11520 minutes back.
        DateTime fromInclusive =
            endExclusive.AddMinutes(-(96 * 15 * 8));

        IReadOnlyList<FuturesCandle> first =
            await Get15MinuteCandlesAsync(
                "BTCUSDT",
                fromInclusive,
                endExclusive,
                System.Threading.CancellationToken.None);

        IReadOnlyList<FuturesCandle> second =
            await Get15MinuteCandlesAsync(
                "BTCUSDT",
                fromInclusive,
                endExclusive,
                System.Threading.CancellationToken.None);

        // Both calls must return 768 candles; cacheHit is true only when the second call returned
        // the very same list object, as the cache path does.
        bool complete = first.Count == 768 && second.Count == 768;
        bool cacheHit = ReferenceEquals(first, second);

        MeldaNo.Logger.TLogger.mLog(
            "[RiskGateCache TEST] " +
            $"Complete={complete}, " +
            $"First={first.Count}, " +
            $"Second={second.Count}, " +
            $"CacheHit={cacheHit}, " +
            $"From={fromInclusive:O}, " +
            $"To={endExclusive:O}");
    }

    public async Task<IReadOnlyList<FuturesCandle>> Get15MinuteCandlesAsync(
        string symbol,
        DateTime fromUtcInclusive,
        DateTime toUtcExclusive,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("Symbol is required.", nameof(symbol));

        // Kind must be Utc; Local or Unspecified values are rejected even when they hold the same
        // clock time.
        if (fromUtcInclusive.Kind != DateTimeKind.Utc ||
            toUtcExclusive.Kind != DateTimeKind.Utc ||
            fromUtcInclusive >= toUtcExclusive)
        {
            throw new ArgumentException("Invalid UTC candle range.");
        }

        TimeSpan span = toUtcExclusive - fromUtcInclusive;

        // Only the length must be whole 15-minute steps; the start is not checked for alignment
        // here, but each candle must still open exactly at from plus i*15 minutes below.
        if (span.Ticks % TimeSpan.FromMinutes(15).Ticks != 0)
            throw new ArgumentException("Candle range must contain complete 15m intervals.");

        // Example: eight days give 768. The checked cast makes a range too long for int throw
        // OverflowException.
        int expectedCount =
            checked((int)(span.Ticks / TimeSpan.FromMinutes(15).Ticks));

        string cacheKey = symbol.Trim().ToUpperInvariant();

        await _riskGateCacheLock.WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        try
        {
            if (_riskGateCandleCache.TryGetValue(
                    cacheKey,
                    out RiskGateCandleCacheEntry cached))
            {
                // A hit needs identical bounds; a different range for the same symbol refetches
                // and overwrites the entry.
                if (cached.FromUtc == fromUtcInclusive &&
                    cached.ToUtc == toUtcExclusive)
                {
                    MeldaNo.Logger.TLogger.mLog(
                        $"[RiskGateCache] HIT {symbol}");

                    // Returns the cached instance itself, so every caller shares it.
                    return cached.Candles;
                }
            }

            MeldaNo.Logger.TLogger.mLog(
                $"[RiskGateCache] FETCH {symbol}");

            // The delegate is awaited while the lock is held, so the lock covers the network call
            // as well.
            IReadOnlyList<FuturesCandle> rawCandles =
                await _getRiskGateCandles(
                        symbol,
                        fromUtcInclusive,
                        toUtcExclusive,
                        cancellationToken)
                    .ConfigureAwait(false);

            // A cancellation raised during the fetch throws here, before anything is cached.
            cancellationToken.ThrowIfCancellationRequested();

            List<FuturesCandle> candles =
                (rawCandles
                    ?? throw new InvalidOperationException(
                        "Binance returned null candle history."))
                .OrderBy(c => c.OpenTimeUtc)
                .ToList();

            // Every failure from here on throws before the cache write, so any earlier entry for
            // the symbol stays; the finally block still releases the lock.
            if (candles.Count != expectedCount)
            {
                throw new InvalidOperationException(
                    "[RiskGate] Incomplete 15m history. " +
                    $"Expected={expectedCount}, " +
                    $"Received={candles.Count}, " +
                    $"From={fromUtcInclusive:O}, " +
                    $"To={toUtcExclusive:O}");
            }

            // With equal counts, comparing each open to from+i*15 catches gaps, duplicates and
            // off-grid times.
            for (int i = 0; i < expectedCount; i++)
            {
                DateTime expectedOpenTimeUtc =
                    fromUtcInclusive.AddMinutes(i * 15);

                if (candles[i].OpenTimeUtc != expectedOpenTimeUtc)
                {
                    throw new InvalidOperationException(
                        "[RiskGate] Missing or duplicate " +
                        $"15m candle at {expectedOpenTimeUtc:O}. " +
                        $"Actual={candles[i].OpenTimeUtc:O}");
                }
            }

            // Wraps the sorted list read-only; nothing else references that list.
            IReadOnlyList<FuturesCandle> readOnlyCandles =
                candles.AsReadOnly();

            _riskGateCandleCache[cacheKey] =
                new RiskGateCandleCacheEntry
                {
                    FromUtc = fromUtcInclusive,
                    ToUtc = toUtcExclusive,
                    Candles = readOnlyCandles
                };

            return readOnlyCandles;
        }
        finally
        {
            _riskGateCacheLock.Release();
        }
    }
}
