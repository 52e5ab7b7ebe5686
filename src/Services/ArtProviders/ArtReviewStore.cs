/*
 * Keeps the rights record of each artwork, the review decisions and the disabled providers in
 * memory. When a review root is configured, it also stores them on disk as one JSON file per
 * artwork plus an index file that holds the decisions and disabled providers. Every public member
 * takes the same lock. Mutating methods mark changed artworks dirty and then call Save, which
 * rewrites only those records. Available and CommitIfAvailable read decisions and provider
 * switches to gate publishing, while Observe and Cached merge fresh provider data and image cache
 * results into the stored records.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace LansaZa.Api.Services.ArtProviders;

/// <summary>
/// A reviewer verdict on one artwork id; DecideMany accepts only approved, quarantined or withdrawn
/// as Status.
/// </summary>
public sealed record ArtReviewDecision(string Status, string Reason, DateTimeOffset CheckedUtc);

public sealed class ArtReviewStore : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string? _path;
    private readonly string? _recordRoot;
    /// <summary>
    /// Ids whose record is missing from disk or differs from it; Save writes each one and then
    /// removes it from this set.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids that have a record file, whether loaded or written, so an unchanged record is queued
    /// only when it has no file yet.
    /// </summary>
    private readonly HashSet<string> _persisted = new(StringComparer.Ordinal);
    /// <summary>
    /// Set when decisions or disabled providers change, or when no index file exists, telling Save
    /// to rewrite the index.
    /// </summary>
    private bool _indexDirty;
    /// <summary>
    /// Held open with no sharing for the store's lifetime, so a second store on the same root fails
    /// to open the lock file instead of writing alongside this one.
    /// </summary>
    private readonly FileStream? _writer;
    private Dictionary<string, ArtWork> _records = new(StringComparer.Ordinal);
    private Dictionary<string, ArtReviewDecision> _decisions = new(StringComparer.Ordinal);
    private HashSet<string> _disabled = new(StringComparer.Ordinal);

    public ArtReviewStore(IConfiguration config)
    {
        // Without a configured root the store works purely in memory: _path stays null and Save
        // does nothing.
        if (string.IsNullOrWhiteSpace(config["LANSAZA_ART_REVIEW_ROOT"])) return;
        var root = config["LANSAZA_ART_REVIEW_ROOT"]!;
        if (!Path.IsPathFullyQualified(root)) throw new InvalidOperationException("Art review directory must be absolute.");
        Directory.CreateDirectory(root);
        _writer = new(Path.Combine(root, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _path = Path.Combine(root, "rights-audit.json");
        // A missing index is written on the first Save even if nothing else changed.
        _indexDirty = !File.Exists(_path);
        if (File.Exists(_path))
        {
            var saved = JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(_path), Json) ?? throw new InvalidDataException("Artwork rights audit is invalid.");
            _records = saved.Records; _decisions = saved.Decisions; _disabled = saved.Disabled;
            // Records found in the index are queued to be written as per-record files; any record
            // file loaded below replaces the entry and clears its dirty flag.
            foreach (var key in _records.Keys) _dirty.Add(key);
        }
        _recordRoot = Path.Combine(root, "records");
        Directory.CreateDirectory(_recordRoot);
        foreach (var file in Directory.EnumerateFiles(_recordRoot, "*.json", SearchOption.AllDirectories))
        {
            if (new FileInfo(file).Length > 256 * 1024) throw new InvalidDataException("Artwork rights record exceeds its limit.");
            var work = JsonSerializer.Deserialize<ArtWork>(File.ReadAllBytes(file), Json) ?? throw new InvalidDataException("Invalid artwork rights record.");
            // The file name must be the hashed key of the id inside it, so a record that was
            // renamed or copied to another path stops loading with an error.
            if (Path.GetFileNameWithoutExtension(file) != RecordKey(work.Id)) throw new InvalidDataException("Artwork rights record identity is invalid.");
            _records[work.Id] = work; _dirty.Remove(work.Id); _persisted.Add(work.Id);
        }
    }

    public void Seed(IEnumerable<ArtWork> works)
    {
        // Only ids not already present are added, and seeded records are not marked dirty, so they
        // reach disk only once another change queues them.
        lock (_gate) foreach (var work in works) if (!_records.ContainsKey(work.Id)) _records[work.Id] = work;
    }

    /// <summary>
    /// An artwork is available only if its own rights say approved, its provider is not disabled,
    /// and no non-approved decision exists for its id or for any stored record with the same
    /// provider and provider item id, so blocking one copy also blocks duplicates stored under
    /// other ids.
    /// </summary>
    public bool Available(ArtWork work)
    {
        lock (_gate)
            return work.Rights is { ApprovalStatus: "approved" } &&
                !_disabled.Contains(work.Rights?.Provider ?? "") &&
                !_decisions.Any(pair => pair.Value.Status != "approved" &&
                    (pair.Key == work.Id ||
                     (_records.TryGetValue(pair.Key, out var item) && item.Rights is { } a && work.Rights is { } b &&
                      a.Provider == b.Provider && a.ProviderItemId == b.ProviderItemId)));
    }

    public T CommitIfAvailable<T>(ArtWork work, Func<T> publish)
    {
        // publish runs inside the lock, so no decision or provider switch can land between the
        // check and the publish; the nested lock in Available is allowed because C# locks are
        // reentrant.
        lock (_gate)
        {
            if (!Available(work)) throw new InvalidDataException("Artwork rights are unavailable.");
            return publish();
        }
    }

    public bool ProviderEnabled(string id)
    {
        lock (_gate) return !_disabled.Contains(id);
    }

    public void Observe(IEnumerable<ArtWork> works)
    {
        lock (_gate)
        {
            foreach (var current in works)
            {
                var work = current;
                if (_records.TryGetValue(work.Id, out var old))
                {
                    var oldRights = old.Rights;
                    if (oldRights != null && work.Rights != null)
                    {
                        // A stored record with a newer check time wins and the incoming copy is
                        // dropped.
                        if (oldRights.LastCheckedUtc > work.Rights.LastCheckedUtc) continue;
                        // The same check time and the same visible fields mean nothing new
                        // arrived; the record is queued only if it never reached disk.
                        if (oldRights.LastCheckedUtc == work.Rights.LastCheckedUtc && old.ImageUrl == work.ImageUrl &&
                            old.ThumbnailUrl == work.ThumbnailUrl && oldRights.LicenseId == work.Rights.LicenseId &&
                            old.Title == work.Title && old.Artist == work.Artist)
                        {
                            if (!_persisted.Contains(work.Id)) _dirty.Add(work.Id);
                            continue;
                        }
                        // When the main image URL is unchanged, content hashes are carried over by
                        // asset URL and stored dimensions fill in zero ones, so a refresh keeps
                        // earlier cache results; an incoming width of 0 with a stored 800 stays
                        // 800.
                        if (old.ImageUrl == work.ImageUrl)
                        {
                            var images = (work.Rights.Images ?? []).Select(asset => asset with
                            {
                                ContentHash = old.Rights.Images?.FirstOrDefault(oldAsset => oldAsset.Url == asset.Url)?.ContentHash
                            }).ToArray();
                            work = work with
                            {
                                Rights = work.Rights with { ContentHash = old.Rights.ContentHash, Images = images },
                                Width = work.Width > 0 ? work.Width : old.Width,
                                Height = work.Height > 0 ? work.Height : old.Height
                            };
                        }
                    }
                }
                _records[work.Id] = work; _dirty.Add(work.Id);
            }
            Save();
        }
    }

    public ArtWork? Get(string id) { lock (_gate) return _records.GetValueOrDefault(id); }

    public IReadOnlyList<ArtWork> Records() { lock (_gate) return _records.Values.ToList(); }

    public object Export() { lock (_gate) return new Snapshot(new(_records), new(_decisions), new(_disabled)); }

    public void Decide(string id, string status, string reason) => DecideMany([id], status, reason);

    public void DecideMany(IEnumerable<string> ids, string status, string reason)
    {
        if (status is not ("approved" or "quarantined" or "withdrawn"))
            throw new ArgumentException("Choose approved, quarantined or withdrawn.");
        if (string.IsNullOrWhiteSpace(reason) || reason.Length > 1000) throw new ArgumentException("Record a review reason (1-1000 characters).");
        lock (_gate)
        {
            foreach (var id in ids)
            {
                // A decision is kept for any id, even one with no stored record, and a later
                // decision replaces the earlier one along with its timestamp.
                _decisions[id] = new(status, reason, DateTimeOffset.UtcNow);
                // Decisions live in the index, so the record itself needs writing only when it has
                // no file yet.
                if (_records.ContainsKey(id) && !_persisted.Contains(id)) _dirty.Add(id);
            }
            _indexDirty = true;
            Save();
        }
    }

    public void SetProvider(string id, bool enabled)
    {
        lock (_gate)
        {
            if (enabled) _disabled.Remove(id); else _disabled.Add(id);
            _indexDirty = true; Save();
        }
    }

    public void Cached(ArtWork work, string hash, int width, int height, bool thumbnail, string? url = null)
    {
        lock (_gate)
        {
            // The stored copy wins, so a stale caller copy cannot undo newer fields. A fill for an
            // image URL the stored record no longer names is dropped.
            if (_records.TryGetValue(work.Id, out var current)) { if (current.ImageUrl != work.ImageUrl) return; work = current; }
            if (work.Rights == null) return;
            // With no explicit url, the thumbnail flag picks the thumbnail URL or the main image
            // URL.
            url ??= thumbnail ? work.ThumbnailUrl : work.ImageUrl;
            // An identical asset entry means nothing changed, but a record that is still dirty
            // gets flushed anyway.
            if (work.Rights.Images?.Any(asset => asset.Url == url && asset.ContentHash == hash &&
                    asset.Width == width && asset.Height == height) == true)
            {
                if (_dirty.Contains(work.Id)) Save();
                return;
            }
            // An existing entry for this URL keeps its purpose; otherwise the thumbnail flag
            // chooses between thumbnail and display.
            var purpose = work.Rights.Images?.FirstOrDefault(asset => asset.Url == url)?.Purpose ?? (thumbnail ? "thumbnail" : "display");
            var images = (work.Rights.Images ?? [])
                .Where(asset => asset.Url != url)
                .Append(new(url, width, height, purpose, hash))
                .ToArray();
            // The rights-level ContentHash tracks only the main image, so a thumbnail fill leaves
            // it untouched.
            var updated = work with
            {
                Rights = work.Rights with { ContentHash = thumbnail ? work.Rights.ContentHash : hash, Images = images }
            };
            // Dimensions come from the main image only when a stored one is zero; a stored 0x600
            // with a 1200x600 result becomes 1200x600.
            if (!thumbnail && url == work.ImageUrl && (work.Width == 0 || work.Height == 0))
                updated = updated with { Width = width, Height = height };
            _records[work.Id] = updated;
            _dirty.Add(work.Id);
            Save();
        }
    }

    private sealed record Snapshot(Dictionary<string, ArtWork> Records, Dictionary<string, ArtReviewDecision> Decisions, HashSet<string> Disabled);

    /// <summary>
    /// The lowercase hex SHA-256 of the UTF-8 id gives a fixed-length, file-safe name for any id,
    /// and its first two characters choose the shard directory.
    /// </summary>
    private static string RecordKey(string id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();

    private void Save()
    {
        // Nothing is written when there is no root or nothing has changed.
        if (_path == null || (_dirty.Count == 0 && !_indexDirty)) return;
        foreach (var id in _dirty.ToArray())
        {
            var key = RecordKey(id);
            var shard = Path.Combine(_recordRoot!, key[..2]);
            Directory.CreateDirectory(shard);
            var record = Path.Combine(shard, key + ".json");
            var recordTemp = record + ".tmp";
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_records[id], Json);
            // This matches the 256 KiB read limit in the constructor, so every record written here
            // can be loaded again.
            if (bytes.Length > 262144) throw new InvalidDataException("Artwork rights record exceeds its limit.");
            // The record is written to a temp file and then moved over the target, so an
            // interrupted write leaves a .tmp file, which the loader ignores, rather than a
            // truncated record.
            File.WriteAllBytes(recordTemp, bytes);
            File.Move(recordTemp, record, overwrite: true);
            _dirty.Remove(id); _persisted.Add(id);
        }
        if (!_indexDirty) return;
        var temp = _path + ".tmp";
        // The index gets an empty Records map because records live in their own files, leaving
        // only decisions and disabled providers here.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new Snapshot(new(StringComparer.Ordinal), _decisions, _disabled), Json));
        File.Move(temp, _path, true);
        _indexDirty = false;
    }

    public void Dispose() { _writer?.Dispose(); }
}
