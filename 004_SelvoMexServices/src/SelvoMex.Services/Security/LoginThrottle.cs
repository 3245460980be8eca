/*
 * Tracks consecutive failed logins per username, trimmed and compared without regard to case, and
 * turns them into a growing lockout. RegisterFailure counts each failure and sets when the block
 * ends. TryGetRetrySeconds reports how long is left, and RegisterSuccess drops the record so the
 * count restarts at zero. Each entry is locked while it is read or updated.
 */
using System.Collections.Concurrent;
using SelvoMex.Domain.Abstractions;

namespace SelvoMex.Services.Security;

public sealed class LoginThrottle : ILoginThrottle
{
    private const int FreeAttempts = 5;
    private const int InitialDelaySeconds = 30;
    private const int MaxDelaySeconds = 300;
    private const int MaxDoublings = 4;

    private readonly IClock _clock;
    private readonly ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    public LoginThrottle(IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _clock = clock;
    }

    public bool TryGetRetrySeconds(string username, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        if (string.IsNullOrWhiteSpace(username) ||
            !_entries.TryGetValue(username.Trim(), out var entry))
        {
            return false;
        }

        lock (entry)
        {
            var remaining = entry.BlockedUntilUtc - _clock.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return false;
            }

            // Rounds up, so a block with 0.2 s left still reports 1 second rather than 0.
            retryAfterSeconds = (int)Math.Ceiling(remaining.TotalSeconds);
            return true;
        }
    }

    public void RegisterFailure(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        var entry = _entries.GetOrAdd(username.Trim(), _ => new Entry());
        lock (entry)
        {
            entry.ConsecutiveFailures++;
            // The first four failures set no block, and the fifth is the first to delay.
            if (entry.ConsecutiveFailures < FreeAttempts)
            {
                return;
            }

            // Worked: failure 5 gives 30 s, 6 gives 60, 7 gives 120, 8 gives 240, and 9 onward
            // give 480, capped to 300. Failures during a block still count and restart the delay
            // from now.
            var doublings = Math.Min(entry.ConsecutiveFailures - FreeAttempts, MaxDoublings);
            var delaySeconds = Math.Min(
                InitialDelaySeconds * (1 << doublings),
                MaxDelaySeconds);
            entry.BlockedUntilUtc = _clock.UtcNow.AddSeconds(delaySeconds);
        }
    }

    public void RegisterSuccess(string username)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            _entries.TryRemove(username.Trim(), out _);
        }
    }

    private sealed class Entry
    {
        public int ConsecutiveFailures;
        public DateTime BlockedUntilUtc;
    }
}
