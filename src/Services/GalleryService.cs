/*
 * Keeps an in-memory gallery per display. Each display has a dictionary of entries keyed by
 * gallery ID and a queue of IDs in insertion order. Listing walks the queue newest first. Removing
 * streams deletes only dictionary entries and leaves their IDs in the queue, so listing skips IDs
 * with no entry. Display IDs are trimmed, blank ones become "default", and lookups ignore case.
 */
using System.Collections.Concurrent;

namespace LansaZa.Api.Services;

/// <summary>Newest-per-display gallery facts.</summary>
public sealed class GalleryService
{
    /// <summary>
    /// Entries per display, keyed by gallery ID.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, GalleryEntry>> _byDisplay = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gallery IDs per display in insertion order; this is the only ordering source, and
    /// CreatedAtMs is not used for sorting.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<string>> _order = new(StringComparer.OrdinalIgnoreCase);

    public string AddUpload(string displayId, string streamId, string filename, long? takenAtMs = null, long? createdAtMs = null)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";

        streamId = (streamId ?? "").Trim();
        filename = (filename ?? "").Trim();

        // A caller-supplied creation time is stored as given; otherwise the current UTC time in
        // milliseconds is used.
        var createdAt = createdAtMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The ID is "g_" plus 32 hex digits.
        var id = "g_" + Guid.NewGuid().ToString("N");
        var bucket = _byDisplay.GetOrAdd(displayId, _ => new ConcurrentDictionary<string, GalleryEntry>());
        // The entry is stored before its ID is queued, so a listing running between the two steps
        // simply does not see it yet.
        bucket[id] = new GalleryEntry(id, streamId, filename, createdAt, takenAtMs);

        var queue = _order.GetOrAdd(displayId, _ => new ConcurrentQueue<string>());
        queue.Enqueue(id);
        return id;
    }

    /// <summary>Newest first by insertion order.</summary>
    public IReadOnlyList<(string Id, string StreamId, string Filename, long CreatedAtMs, long? TakenAtMs)> ListNewestFirst(
        string displayId, int limit = 200)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";

        if (!_byDisplay.TryGetValue(displayId, out var bucket)) return Array.Empty<(string, string, string, long, long?)>();
        // Both collections must exist for the display; if either is missing, the result is empty.
        if (!_order.TryGetValue(displayId, out var queue)) return Array.Empty<(string, string, string, long, long?)>();

        // The queue is copied to an array snapshot, then reversed so the newest ID comes first.
        var ids = queue.ToArray();
        Array.Reverse(ids);

        var rows = new List<(string Id, string StreamId, string Filename, long CreatedAtMs, long? TakenAtMs)>(Math.Min(ids.Length, limit));
        foreach (var id in ids) {
            // A limit of 0 returns an empty list.
            if (rows.Count >= limit) break;
            // IDs left in the queue after RemoveStreams have no entry and are skipped.
            if (!bucket.TryGetValue(id, out var entry)) continue;
            rows.Add((entry.Id, entry.StreamId, entry.Filename, entry.CreatedAtMs, entry.TakenAtMs));
        }

        return rows;
    }

    public bool TryGet(string displayId, string galleryId, out (string StreamId, string Filename) item)
    {
        item = default;
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        galleryId = (galleryId ?? "").Trim();
        // A blank gallery ID never matches and returns false.
        if (string.IsNullOrWhiteSpace(galleryId)) return false;

        if (!_byDisplay.TryGetValue(displayId, out var bucket)) return false;
        if (!bucket.TryGetValue(galleryId, out var entry)) return false;
        item = (entry.StreamId, entry.Filename);
        return true;
    }

    public void RenameStream(string displayId, string streamId, string filename) {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        if (_byDisplay.TryGetValue(displayId, out var bucket)) {
            // Stream IDs are compared exactly and are not trimmed. TryUpdate replaces an entry
            // only if it is unchanged since enumeration, so a concurrent change to that entry
            // wins.
            foreach (var kvp in bucket) if (kvp.Value.StreamId == streamId) bucket.TryUpdate(kvp.Key, kvp.Value with { Filename = filename }, kvp.Value);
        }
    }

    public void RemoveStreams(string displayId, IReadOnlySet<string> streams) {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        // Only dictionary entries are removed; their IDs stay in the order queue until Clear or
        // ClearAll.
        if (_byDisplay.TryGetValue(displayId, out var bucket)) foreach (var kvp in bucket) if (streams.Contains(kvp.Value.StreamId)) bucket.TryRemove(kvp.Key, out _);
    }

    /// <summary>Forget all gallery rows for the display.</summary>
    public void Clear(string displayId)
    {
        displayId = (displayId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(displayId)) displayId = "default";
        // Removing both collections drops all entries and their insertion history for the display.
        _byDisplay.TryRemove(displayId, out _);
        _order.TryRemove(displayId, out _);
    }

    public void ClearAll() {
        _byDisplay.Clear();
        _order.Clear();
    }

    private sealed record GalleryEntry(string Id, string StreamId, string Filename, long CreatedAtMs, long? TakenAtMs);
}
