// Inbound envelope nonces are cached and checked-and-recorded atomically so a replayed
// envelope (one seen before, within the retention window) is rejected.
using System.Collections.Concurrent;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Validity-window-aware replay cache (nonce -> first-seen time, pruned beyond the
/// retention, 10 min by default). Process-lifetime only.
/// </summary>
public sealed class ReplayCache
{
    private readonly TimeSpan _retention;
    private readonly Func<DateTimeOffset> _now;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seen = new();

    public ReplayCache(TimeSpan? retention = null, Func<DateTimeOffset>? now = null)
    {
        // Once a nonce is pruned after the retention it is admitted again. The retention therefore
        // has to cover the envelope validity window.
        _retention = retention ?? TimeSpan.FromMinutes(10);
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Atomically check-and-record a nonce. Returns true the FIRST time (record +
    /// admit); false if the nonce was already seen within the retention window (replay
    /// -> reject).
    /// </summary>
    public bool TryRecord(string nonce)
    {
        // Pruning scans every cached nonce on each call.
        Prune();
        // TryAdd checks and records in one atomic step, so two concurrent calls with the same
        // nonce cannot both be admitted.
        return _seen.TryAdd(nonce, _now());
    }

    /// <summary>True if <paramref name="nonce"/> is already in the cache (without recording).</summary>
    public bool HasSeen(string nonce) => _seen.ContainsKey(nonce);

    private void Prune()
    {
        var cutoff = _now() - _retention;
        foreach (var kvp in _seen)
            if (kvp.Value < cutoff)
                _seen.TryRemove(kvp.Key, out _);
    }
}
