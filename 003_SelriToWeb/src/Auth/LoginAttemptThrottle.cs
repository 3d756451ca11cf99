/*
 * Counts failed login attempts per key and reports a key as locked out once its count reaches
 * MaxFailedAttempts. Expiry runs from the last failure, so each new failure extends the lockout.
 * An expired entry is dropped when IsLockedOut reads it, or during pruning. After each recorded
 * failure, if more than MaxEntries keys are held, expired entries go first, then the least recent.
 * A single lock guards every read and write of the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace SelriTo.Web.Auth
{
    public sealed class LoginAttemptThrottle
    {
        private readonly Func<DateTime> _utcNow;

        /// <summary>
        /// Ordinal comparison, so keys that differ only in letter case are counted separately.
        /// </summary>
        private readonly Dictionary<string, AttemptRecord> _failedAttempts = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        public LoginAttemptThrottle(int maxFailedAttempts, TimeSpan lockoutWindow, int maxEntries, Func<DateTime>? utcNow = null)
        {
            if (maxFailedAttempts <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxFailedAttempts));
            }

            if (lockoutWindow <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(lockoutWindow));
            }

            if (maxEntries <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxEntries));
            }

            MaxFailedAttempts = maxFailedAttempts;
            LockoutWindow = lockoutWindow;
            MaxEntries = maxEntries;
            // Without a supplied clock the system UTC time is used; passing a function lets
            // callers control time.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public int MaxFailedAttempts { get; }
        public TimeSpan LockoutWindow { get; }
        public int MaxEntries { get; }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _failedAttempts.Count;
                }
            }
        }

        public bool IsLockedOut(string throttleKey)
        {
            lock (_lock)
            {
                if (!_failedAttempts.TryGetValue(throttleKey, out var record))
                {
                    return false;
                }

                // Example: with a 15-minute window and the last failure at 10:00, the key stays
                // locked until just after 10:15.
                if (IsExpired(record, _utcNow()))
                {
                    _failedAttempts.Remove(throttleKey);
                    return false;
                }

                // Example: with a maximum of 5, four failures give false and the fifth gives true.
                return record.Count >= MaxFailedAttempts;
            }
        }

        public void RecordFailedAttempt(string throttleKey)
        {
            lock (_lock)
            {
                var now = _utcNow();

                if (_failedAttempts.TryGetValue(throttleKey, out var existing))
                {
                    // The record is replaced rather than changed, and LastAttempt moves to now
                    // even when the key is already locked out.
                    _failedAttempts[throttleKey] = new AttemptRecord(existing.Count + 1, now);
                }
                else
                {
                    _failedAttempts[throttleKey] = new AttemptRecord(1, now);
                }

                PruneOverflow(now);
            }
        }

        public void Clear(string throttleKey)
        {
            lock (_lock)
            {
                _failedAttempts.Remove(throttleKey);
            }
        }

        private void PruneOverflow(DateTime now)
        {
            // Pruning starts only above the cap, so a table holding exactly MaxEntries keys is
            // left alone.
            if (_failedAttempts.Count <= MaxEntries)
            {
                return;
            }

            // Remove expired entries first
            foreach (var key in _failedAttempts.Where(kv => IsExpired(kv.Value, now)).Select(kv => kv.Key).ToList())
            {
                _failedAttempts.Remove(key);
            }

            // If still over limit, remove oldest entries
            var overflow = _failedAttempts.Count - MaxEntries;
            if (overflow <= 0)
            {
                return;
            }

            // Example: MaxEntries 100 and 103 unexpired entries give an overflow of 3, so the
            // three least recent are removed and any of them starts again from zero failures.
            foreach (var key in _failedAttempts.OrderBy(kv => kv.Value.LastAttempt).Take(overflow).Select(kv => kv.Key).ToList())
            {
                _failedAttempts.Remove(key);
            }
        }

        private bool IsExpired(AttemptRecord record, DateTime now)
        {
            // A strict comparison means an entry at exactly LastAttempt plus the window still
            // counts as live.
            return record.LastAttempt.Add(LockoutWindow) < now;
        }

        private readonly record struct AttemptRecord(int Count, DateTime LastAttempt);
    }
}
