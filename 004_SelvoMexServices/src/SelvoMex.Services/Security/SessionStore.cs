/*
 * Keeps login sessions in memory, keyed by random hex tokens, with a sliding expiry. Create purges
 * expired entries, drops any session on the same workstation, then stores a new ticket that
 * expires one window from now. TryGet drops an expired entry, or else pushes its expiry forward by
 * the window. Expiry is held as ticks behind Volatile reads and writes, so lookups can refresh it
 * without a lock.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

public sealed class SessionStore : ISessionStore
{
    /// <summary>
    /// 32 random bytes become a 64-character uppercase hex token.
    /// </summary>
    private const int TokenSizeBytes = 32;

    private readonly IClock _clock;
    private readonly TimeSpan _slidingWindow;
    private readonly ConcurrentDictionary<string, Entry> _sessions = new(StringComparer.Ordinal);

    public SessionStore(IClock clock, TimeSpan slidingWindow)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // A zero or negative window is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(slidingWindow, TimeSpan.Zero);
        _clock = clock;
        _slidingWindow = slidingWindow;
    }

    public SessionTicket Create(
        int userId,
        string username,
        UserRole role,
        Guid workstationId,
        WorkstationRole workstationRole)
    {
        ArgumentException.ThrowIfNullOrEmpty(username);

        PurgeExpired();
        // Any session already bound to this workstation is removed, so a new login there replaces
        // the earlier one.
        foreach (var pair in _sessions)
        {
            if (pair.Value.Ticket.WorkstationId == workstationId)
            {
                _sessions.TryRemove(pair.Key, out _);
            }
        }

        var token = GenerateToken();
        var ticket = new SessionTicket(token, userId, username, role, workstationId, workstationRole);
        // With a 20-minute window, a session created at 10:00 expires at 10:20.
        _sessions[token] = new Entry(ticket, _clock.UtcNow + _slidingWindow);
        return ticket;
    }

    public bool TryGet(string token, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SessionTicket? session)
    {
        session = null;
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var entry))
        {
            return false;
        }

        var now = _clock.UtcNow;
        // The comparison is strict, so an entry whose expiry equals now still counts as valid.
        if (entry.ExpiresAtUtc < now)
        {
            _sessions.TryRemove(token, out _);
            return false;
        }

        // Each successful lookup slides the expiry: a call at 10:15 moves it to 10:35.
        entry.ExpiresAtUtc = now + _slidingWindow;
        session = entry.Ticket;
        return true;
    }

    public void Revoke(string token)
    {
        if (!string.IsNullOrEmpty(token))
        {
            _sessions.TryRemove(token, out _);
        }
    }

    public void RevokeAllForUser(int userId)
    {
        // Removing entries while enumerating a ConcurrentDictionary is allowed, but entries added
        // during the loop may or may not be seen.
        foreach (var pair in _sessions)
        {
            if (pair.Value.Ticket.UserId == userId)
            {
                _sessions.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Only Create calls this, so an expired entry that is never looked up stays until the next
    /// Create.
    /// </summary>
    private void PurgeExpired()
    {
        var now = _clock.UtcNow;
        foreach (var pair in _sessions)
        {
            if (pair.Value.ExpiresAtUtc < now)
            {
                _sessions.TryRemove(pair.Key, out _);
            }
        }
    }

    private static string GenerateToken()
    {
        Span<byte> buffer = stackalloc byte[TokenSizeBytes];
        RandomNumberGenerator.Fill(buffer);
        return Convert.ToHexString(buffer);
    }

    private sealed class Entry
    {
        /// <summary>
        /// Ticks are kept as a long because Volatile cannot read or write a DateTime directly.
        /// </summary>
        private long _expiresAtUtcTicks;

        public Entry(SessionTicket ticket, DateTime expiresAtUtc)
        {
            Ticket = ticket;
            _expiresAtUtcTicks = expiresAtUtc.Ticks;
        }

        public SessionTicket Ticket { get; }

        public DateTime ExpiresAtUtc
        {
            get => new(Volatile.Read(ref _expiresAtUtcTicks), DateTimeKind.Utc);
            set => Volatile.Write(ref _expiresAtUtcTicks, value.Ticks);
        }
    }
}
