/*
 * Keeps a process-wide table of per-symbol, per-timeframe cooldown expiry times so that callers
 * can pause trading on a market for a while and ask later how long is left. Every read and write
 * of the shared dictionary goes through one lock, and all three operations build their key with
 * the same normalizer. Expiry is stored in UTC and checked lazily, so stale entries are removed
 * only when they are next queried.
 */
using System;
using System.Collections.Generic;

namespace GallaVia
{
    public static class TTradeCooldownRegistry
    {
        /// <summary>
        /// A single lock object guards the dictionary for all callers across threads.
        /// </summary>
        private static readonly object _lock = new object();

        // key = SYMBOL + "|" + TIMEFRAME
        private static readonly Dictionary<string, DateTime> _cooldownsUtc = new Dictionary<string, DateTime>();

        public static string mMakeKey(string symbol, string timeframe)
        {
            // A null name becomes empty. The symbol is trimmed and upper-cased, but the timeframe
            // is only trimmed, so " btcusdt " with "15m" gives "BTCUSDT|15m", and "15M" would be a
            // separate key.
            return (symbol ?? "").Trim().ToUpperInvariant() + "|" + (timeframe ?? "").Trim();
        }

        // =========================================================================
        public static bool mIsInCooldown(string symbol, string timeframe, out TimeSpan remaining)
        {
            // Set before the lookup so that the out value is zero on every false return.
            remaining = TimeSpan.Zero;
            string key = mMakeKey(symbol, timeframe);
            DateTime nowUtc = DateTime.UtcNow;

            lock (_lock)
            {
                if (_cooldownsUtc.TryGetValue(key, out DateTime until))
                {
                    if (until > nowUtc)
                    {
                        remaining = until - nowUtc;
                        return true;
                    }

                    // An expired entry is deleted here, so a later query for the same key skips
                    // straight to false.
                    _cooldownsUtc.Remove(key);
                }
            }

            return false;
        }

        // =========================================================================
        public static void mSetCooldown(string symbol, string timeframe, TimeSpan duration)
        {
            // A zero or negative duration is ignored and leaves any existing cooldown untouched.
            if (duration <= TimeSpan.Zero) return;

            string key = mMakeKey(symbol, timeframe);
            DateTime until = DateTime.UtcNow.Add(duration);

            lock (_lock)
            {
                // This overwrites any earlier expiry, so a shorter new duration can shorten a
                // running cooldown.
                _cooldownsUtc[key] = until;
            }
        }

        // =========================================================================
        public static void mClearCooldown(string symbol, string timeframe)
        {
            string key = mMakeKey(symbol, timeframe);
            lock (_lock)
            {
                if (_cooldownsUtc.ContainsKey(key))
                    _cooldownsUtc.Remove(key);
            }
        }
    }
}
