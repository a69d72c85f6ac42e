// Offline event buffer. When the gateway is unreachable the agent buffers events
// ("store-and-forward") AT REST ENCRYPTED. This file holds a small JSON event log
// encrypted by the injected IAtRestCrypto port; replayed and de-duplicated by event id.
using System.Collections.Concurrent;
using System.Text.Json;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Encrypted on-disk FIFO of unacked <see cref="Envelope"/> events. Each file write is a
/// single encrypted blob that is rewritten on replay (at-least-once, gateway de-dups).
/// </summary>
public sealed class OfflineStore
{
    /// <summary>
    /// The id is kept beside the serialized envelope, so the duplicate and ack checks never have to
    /// parse the JSON.
    /// </summary>
    private sealed record StoredEvent(string Id, string Json);

    private readonly string _path;
    private readonly IAtRestCrypto _crypto;
    private readonly object _lock = new();
    /// <summary>
    /// Ids acknowledged by Replay, held only in memory and cleared on restart. Enqueue refuses
    /// these ids, so an acked event cannot be queued again while the process runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _acked = new();

    public OfflineStore(string path, IAtRestCrypto crypto)
    {
        _path = path;
        _crypto = crypto;
    }

    /// <summary>Persist an event encrypted at rest until it is acknowledged.</summary>
    public void Enqueue(Envelope envelope)
    {
        lock (_lock)
        {
            // Every call decrypts and rewrites the whole file, so cost grows with queue length.
            // The lock serializes this read-modify-write so concurrent enqueues cannot overwrite
            // each other's entries.
            var entries = ReadAll();
            // A duplicate id, whether still queued or already acked, is dropped without error.
            if (entries.Any(e => e.Id == envelope.Id) || _acked.ContainsKey(envelope.Id)) return;
            entries.Add(new StoredEvent(envelope.Id, envelope.ToJson()));
            WriteAll(entries);
        }
    }

    /// <summary>
    /// The whole file is decrypted just to count the entries.
    /// </summary>
    public int PendingCount { get { lock (_lock) return ReadAll().Count; } }

    /// <summary>
    /// Replay pending events through <paramref name="send"/>; returns how many were
    /// uploaded+acknowledged. All are attempted (one failing event must not block the
    /// upload of later ones). <paramref name="send"/> returns true on success (uploaded
    /// and acked). Acknowledged events are removed; failures stay queued for the next cycle.
    /// </summary>
    public int Replay(Func<Envelope, bool> send)
    {
        lock (_lock)
        {
            var entries = ReadAll();
            var remaining = new List<StoredEvent>();
            var success = 0;
            foreach (var ev in entries)
            {
                if (_acked.ContainsKey(ev.Id)) continue; // already acked elsewhere
                var env = Envelope.FromJson(ev.Json);
                var ok = send(env);
                // send runs inside the lock, so Enqueue waits until the whole replay finishes. An
                // exception from send or FromJson skips WriteAll, which leaves the file unchanged.
                if (ok) { _acked[ev.Id] = 1; success++; }
                else remaining.Add(ev);
            }
            // Acked and skipped entries are dropped by omission. An empty queue is written as an
            // encrypted "[]", not as an empty file.
            WriteAll(remaining);
            return success;
        }
    }

    private List<StoredEvent> ReadAll()
    {
        if (!File.Exists(_path)) return new List<StoredEvent>();
        var blob = File.ReadAllBytes(_path);
        // Only a zero-length file reads as empty. Any other content must decrypt under the current
        // key, or ReadAll throws.
        if (blob.Length == 0) return new List<StoredEvent>();
        var plain = _crypto.Decrypt(blob);
        var json = System.Text.Encoding.UTF8.GetString(plain);
        return JsonSerializer.Deserialize<List<StoredEvent>>(json) ?? new List<StoredEvent>();
    }

    private void WriteAll(List<StoredEvent> entries)
    {
        var json = JsonSerializer.Serialize(entries);
        var plain = System.Text.Encoding.UTF8.GetBytes(json);
        var blob = _crypto.Encrypt(plain);
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(_path, blob);
    }
}
