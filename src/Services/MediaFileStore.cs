/*
 * Keeps uploaded media as files in a per-instance directory under a root taken from
 * LANSAZA_MEDIA_ROOT or the temp folder, with an in-memory index of ImageItem records keyed by
 * each file's name. An upload streams through WriteCandidateAsync, which writes a new file,
 * detects its type from the first 32 bytes and may pass videos to VideoCompatibility for
 * conversion and a generated poster. PutAsync and ReplaceAsync then commit the result under _gate,
 * checking the generation counter, the caller's mayCommit callback and the session byte budget.
 * ClearAll bumps the generation, so uploads started before it fail when they try to commit. Remove
 * also drops linked poster and thumbnail entries once nothing else references them.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace LansaZa.Api.Services;

public sealed class MediaFileStore {
    /// <summary>
    /// Per-file cap of 256 MiB, checked on the raw upload while it streams, before any video
    /// conversion.
    /// </summary>
    public const long MaxFileBytes = 256L * 1024 * 1024;
    /// <summary>
    /// 1 GiB ceiling: the default session budget and the largest value the constructor accepts.
    /// </summary>
    private const long MaxSessionBytes = 1024L * 1024 * 1024;
    private readonly long _maxSessionBytes;
    /// <summary>
    /// Evaluated on every access; GetFullPath makes it absolute, which the prefix check in
    /// CleanAbandonedSessions depends on.
    /// </summary>
    private static string Root => Path.GetFullPath(Environment.GetEnvironmentVariable("LANSAZA_MEDIA_ROOT")
        ?? Path.Combine(Path.GetTempPath(), "lansaza-media"));
    /// <summary>
    /// The name is the process id, a hyphen and 32 hex digits, the exact shape
    /// CleanAbandonedSessions matches. The directory is created on the first write, not here.
    /// </summary>
    private readonly string _directory = Path.Combine(Root, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
    /// <summary>
    /// Posters and thumbnails are ordinary entries in this map. Being concurrent lets TryGet,
    /// Preview and Serve lookups read without _gate while writers hold it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageItem> _items = new();
    /// <summary>
    /// Guards _recent, _storedBytes, _lastId and _generation, and makes each read-modify-write of
    /// _items atomic.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Ids of tracked uploads, oldest first, capped at 20.
    /// </summary>
    private readonly List<string> _recent = new();
    private readonly SemaphoreSlim _uploadSlots = new(4, 4);
    /// <summary>
    /// Sum of Length over indexed items, posters and thumbnails included.
    /// </summary>
    private long _storedBytes;
    private string? _lastId;
    /// <summary>
    /// Incremented only by ClearAll. Uploads capture it at start and refuse to commit if it has
    /// changed.
    /// </summary>
    private long _generation;

    /// <summary>
    /// Wait(0) never blocks: with all four slots taken it returns false and a null admission. The
    /// caller must dispose the admission to free its slot.
    /// </summary>
    public bool TryBeginUpload(out IDisposable? admission) {
        if (!_uploadSlots.Wait(0)) { admission = null; return false; }
        admission = new UploadAdmission(_uploadSlots);
        return true;
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose release the slot, so disposing twice cannot
    /// return a slot that was never taken.
    /// </summary>
    private sealed class UploadAdmission(SemaphoreSlim slots): IDisposable {
        private int _released;
        public void Dispose() {
            if (Interlocked.Exchange(ref _released, 1) == 0) slots.Release();
        }
    }

    public MediaFileStore(long maxSessionBytes = MaxSessionBytes) {
        // Accepts 1 through MaxSessionBytes inclusive. Zero or negative values throw.
        if (maxSessionBytes < 1 || maxSessionBytes > MaxSessionBytes) throw new ArgumentOutOfRangeException(nameof(maxSessionBytes));
        _maxSessionBytes = maxSessionBytes;
    }

    /// <summary>
    /// Swallows I/O and access errors so cleanup inside catch blocks never hides the exception
    /// being rethrown.
    /// </summary>
    private static void DeleteFile(string path) {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    
    private static void Discard(PreparedMedia media) {
        DeleteFile(media.Item.Path);
        if (media.Poster is not null) DeleteFile(media.Poster.Path);
    }

    /// <summary>
    /// Clamped at zero so callers never see a negative value.
    /// </summary>
    public long AvailableBytes { get { lock (_gate) return Math.Max(0, _maxSessionBytes - _storedBytes); } }
    public string? LastId { get { lock (_gate) return _lastId; } }
    /// <summary>
    /// Deletes session directories whose owning process no longer exists. A directory must match
    /// the name pattern, resolve under Root and not be a reparse point, and only files named media_
    /// plus 32 hex digits are deleted inside it.
    /// </summary>
    public static void CleanAbandonedSessions() {
        if (!Directory.Exists(Root)) return;
        // The trailing separator keeps a sibling such as "/tmp/lansaza-media2/x" from passing as a
        // child of "/tmp/lansaza-media".
        var expectedParent = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] directories;
        try { directories = Directory.GetDirectories(Root); }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        foreach (var directory in directories) {
            try {
                var name = Path.GetFileName(directory);
                if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^\\d+-[a-f0-9]{32}$") ||
                    !Path.GetFullPath(directory).StartsWith(expectedParent, StringComparison.OrdinalIgnoreCase) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                if (!int.TryParse(name.Split('-')[0], out var processId)) continue;
                // Only ArgumentException, raised when no process has that id, falls through to
                // deletion. A live process with that id, or a Win32Exception, skips the directory.
                try { using var _ = System.Diagnostics.Process.GetProcessById(processId); continue; }
                catch (ArgumentException) { }
                catch (System.ComponentModel.Win32Exception) { continue; }
                foreach (var file in Directory.EnumerateFiles(directory))
                    if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), "^media_[a-f0-9]{32}$"))
                        try { File.Delete(file); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                // Non-recursive: if unmatched files remain it throws IOException, which is caught,
                // and the directory is kept.
                Directory.Delete(directory, false);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Blocks on PutAsync with no cancellation, tracking the upload as recent and with no mayCommit
    /// check.
    /// </summary>
    public string Put(byte[] bytes, string contentType, string filename)
        => PutAsync(new MemoryStream(bytes), contentType, filename, CancellationToken.None).GetAwaiter().GetResult();

    public async Task<string> PutAsync(Stream source, string contentType, string filename, CancellationToken cancellation, bool trackRecent = true, Func<bool>? mayCommit = null, bool onlyImages = false) {
        long generation;
        lock (_gate) generation = _generation;
        // The callback lets VideoCompatibility ask during a long conversion whether the upload is
        // still wanted: same generation and mayCommit not false.
        var media = await WriteCandidateAsync(source, filename, cancellation, () => {
            lock (_gate) return _generation == generation && mayCommit?.Invoke() != false;
        }, onlyImages);
        var item = media.Item;
        var id = Path.GetFileName(item.Path);
        try {
            lock (_gate) {
                // Rechecked under the lock because ClearAll or the caller's state may have changed
                // while the file was being written.
                if (generation != _generation) throw new InvalidDataException("Display was cleared during upload. Try again.");
                if (mayCommit?.Invoke() == false) throw new VideoCompatibility.InterruptedException("The Remote disconnected or its upload was superseded.");
                // The poster counts against the budget too. With a 1 GiB budget and 900 MiB
                // stored, a 100 MiB video plus a 2 MiB poster (1002 MiB) fits, but a 130 MiB video
                // does not.
                if (_storedBytes + item.Length + (media.Poster?.Length ?? 0) > _maxSessionBytes) throw new InvalidDataException("Display storage is full (1 GB). Clear the display first.");
                _items[id] = item;
                _storedBytes += item.Length;
                // The poster is indexed under its own file name but never enters _recent.
                if (media.Poster is { } poster) { _items[Path.GetFileName(poster.Path)] = poster; _storedBytes += poster.Length; }
                if (trackRecent) {
                    // The 21st tracked upload evicts the oldest id.
                    _lastId = id; _recent.Add(id); if (_recent.Count > 20) _recent.RemoveAt(0);
                }
            }
        } catch {
            // Any failure after the files were written deletes both the media file and its poster
            // before rethrowing.
            Discard(media);
            throw;
        }
        return id;
    }

    private sealed record PreparedMedia(ImageItem Item, ImageItem? Poster);
    /// <summary>
    /// Writes the stream to a fresh media_ file, validates and classifies it, and returns the item
    /// plus any generated poster. On any failure it deletes every file it made.
    /// </summary>
    private async Task<PreparedMedia> WriteCandidateAsync(Stream source, string filename, CancellationToken cancellation, Func<bool> active, bool onlyImages = false) {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"media_{Guid.NewGuid():N}");
        long length = 0;
        VideoCompatibility.Prepared? videoPrepared = null;
        try {
            // Collects the first 32 bytes across however many reads they arrive in, for
            // DetectType.
            var header = new byte[32]; int headerLength = 0;
            // CreateNew fails rather than overwrite. The name comes from a new GUID.
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                var buffer = new byte[65536];
                int n;
                while ((n = await source.ReadAsync(buffer, cancellation)) > 0) {
                    length += n;
                    // Checked before the chunk is written. The throw goes to the catch below,
                    // which deletes the partial file.
                    if (length > MaxFileBytes) throw new InvalidDataException("Media exceeds the 256 MB file limit.");
                    // If the first read returns 10 bytes, take is 10. A following 65536-byte read
                    // takes 22, and later reads take 0.
                    var take = Math.Min(n, header.Length - headerLength);
                    if (take > 0) { Array.Copy(buffer, 0, header, headerLength, take); headerLength += take; }
                    await output.WriteAsync(buffer.AsMemory(0, n), cancellation);
                }
            }
            if (length == 0) throw new InvalidDataException("Empty media file.");
            var detected = DetectType(header.AsSpan(0, headerLength));
            if (detected is null) throw new InvalidDataException("Unsupported media. Use JPEG, PNG, GIF, WebP, MP4, MOV, or WebM.");
            if (onlyImages && !detected.StartsWith("image/", StringComparison.Ordinal)) throw new InvalidDataException("A preview or poster must be a JPEG, PNG, GIF, or WebP image.");
            // Backslashes become slashes so a Windows-style path such as "C:\photos\a.jpg" reduces
            // to "a.jpg" on any OS. A blank result falls back to "media".
            filename = Path.GetFileName(filename.Replace('\\', '/'));
            if (string.IsNullOrWhiteSpace(filename)) filename = "media";
            if (detected.StartsWith("video/", StringComparison.Ordinal)) {
                // Assigned to videoPrepared before the null check so the catch block can delete
                // any outputs. A null result keeps the original file under its detected type.
                var prepared = videoPrepared = await VideoCompatibility.PrepareAsync(path, detected, active, cancellation);
                if (prepared is not null) {
                    ImageItem? poster = prepared.PosterPath is { } posterPath ? new ImageItem(posterPath, "image/jpeg", "video-preview.jpg", new FileInfo(posterPath).Length) : null;
                    // A converted file becomes video/mp4 with the original stem, so "clip.mov"
                    // turns into "clip.mp4". Width and height come from the probed display size.
                    var item = new ImageItem(prepared.Path, prepared.Converted ? "video/mp4" : detected, prepared.Converted ? Path.GetFileNameWithoutExtension(filename) + ".mp4" : filename, new FileInfo(prepared.Path).Length, PosterStreamId: poster is null ? null : Path.GetFileName(poster.Path), Width: prepared.Info.DisplayWidth, Height: prepared.Info.DisplayHeight, GeneratedPoster: poster is not null);
                    // After conversion the item points at prepared.Path, so the uploaded source
                    // file is no longer needed.
                    if (prepared.Converted) DeleteFile(path);
                    return new(item, poster);
                }
            }
            return new(new ImageItem(path, detected, filename, length), null);
        } catch {
            DeleteFile(path);
            if (videoPrepared is not null) {
                // Skips the path already deleted above.
                if (videoPrepared.Path != path) DeleteFile(videoPrepared.Path);
                if (videoPrepared.PosterPath is not null) DeleteFile(videoPrepared.PosterPath);
            }
            throw;
        }
    }
    /// <summary>
    /// Identifies the type from leading signature bytes and returns null when none match. Headers
    /// shorter than 12 bytes can never be WebP or ftyp-based.
    /// </summary>
    private static string? DetectType(ReadOnlySpan<byte> h) {
        if (h.Length >= 3 && h[0] == 0xFF && h[1] == 0xD8 && h[2] == 0xFF) return "image/jpeg";
        if (h.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (h.StartsWith("GIF87a"u8) || h.StartsWith("GIF89a"u8)) return "image/gif";
        if (h.Length >= 12 && h.Slice(0, 4).SequenceEqual("RIFF"u8) && h.Slice(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
        if (h.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return "video/webm";
        // For ftyp containers the brand at bytes 8 to 11 decides. HEIF and AVIF brands throw so
        // the user sees a conversion hint, "qt  " means QuickTime, and any other brand is treated
        // as MP4.
        if (h.Length >= 12 && h.Slice(4, 4).SequenceEqual("ftyp"u8)) {
            var brand = System.Text.Encoding.ASCII.GetString(h.Slice(8, 4));
            if (brand is "heic" or "heix" or "hevc" or "hevx" or "mif1" or "avif") throw new InvalidDataException("This photo needs conversion. Export it as JPEG from Photos before uploading.");
            return brand == "qt  " ? "video/quicktime" : "video/mp4";
        }
        return null;
    }

    /// <summary>
    /// Path is the full file path and Length its size in bytes. Version starts at 1 and
    /// ReplaceAsync increments it.
    /// </summary>
    public sealed record ImageItem(string Path, string ContentType, string Filename, long Length, string? PosterStreamId = null, string? ThumbnailStreamId = null, int Width = 0, int Height = 0, int Version = 1, string? BatchId = null, string? UploadedByRemoteId = null, bool GeneratedPoster = false, bool ManuallyReplaced = false);
    public bool TryGet(string id, out ImageItem? item) => _items.TryGetValue(id, out item);
    /// <summary>
    /// FileShare.Delete lets Remove or ReplaceAsync delete the file while a response still streams
    /// it. Range processing allows seeking in video. A missing file gives 404.
    /// </summary>
    public static IResult Serve(ImageItem item, HttpContext context) {
        context.Response.Headers.CacheControl = "no-store";
        try {
            var stream = new FileStream(item.Path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            return Microsoft.AspNetCore.Http.Results.File(stream, item.ContentType, enableRangeProcessing: true);
        } catch (FileNotFoundException) {
            return Microsoft.AspNetCore.Http.Results.NotFound();
        } catch (DirectoryNotFoundException) {
            return Microsoft.AspNetCore.Http.Results.NotFound();
        }
    }
    /// <summary>
    /// The poster must already be an indexed image. An unknown video id is ignored after that
    /// check. A replaced poster that was generated for this video is removed.
    /// </summary>
    public void SetPoster(string id, string posterId) {
        lock (_gate) {
            if (!_items.TryGetValue(posterId, out var poster) || !poster.ContentType.StartsWith("image/", StringComparison.Ordinal))
                throw new InvalidDataException("A video poster must be a JPEG, PNG, GIF, or WebP image.");
            if (_items.TryGetValue(id, out var item)) {
                _items[id] = item with { PosterStreamId = posterId, GeneratedPoster = false };
                // Automatic posters are owned by their video. Follow a later preview change immediately.
                if (item.GeneratedPoster && item.PosterStreamId is { } old && old != posterId) Remove(old);
            }
        }
    }
    /// <summary>
    /// A video that already has both dimensions keeps them. Otherwise a positive argument wins and
    /// zero or negative keeps the old value: a photo with width 0 passed keeps its width.
    /// ThumbnailStreamId is overwritten, even with null.
    /// </summary>
    public void SetPhotoInfo(string id, int width, int height, string? thumbnailId) {
        lock (_gate) {
            ValidateThumbnail(thumbnailId);
            if (_items.TryGetValue(id, out var item))
                _items[id] = item with {
                    Width = item.ContentType.StartsWith("video/", StringComparison.Ordinal) && item.Width > 0 && item.Height > 0 ? item.Width : width > 0 ? width : item.Width,
                    Height = item.ContentType.StartsWith("video/", StringComparison.Ordinal) && item.Width > 0 && item.Height > 0 ? item.Height : height > 0 ? height : item.Height,
                    ThumbnailStreamId = thumbnailId
                };
        }
    }

    /// <summary>
    /// Null is allowed. GIF is not accepted as a preview.
    /// </summary>
    public void ValidateThumbnail(string? thumbnailId) {
        if (thumbnailId is not null && (!_items.TryGetValue(thumbnailId, out var preview) || preview.ContentType is not ("image/jpeg" or "image/png" or "image/webp")))
            throw new InvalidDataException("Photo previews must be JPEG, PNG, or WebP.");
    }

    /// <summary>
    /// Falls back to the item itself when it has no thumbnail or the thumbnail entry is gone.
    /// </summary>
    public ImageItem Preview(ImageItem item) => item.ThumbnailStreamId is { } id && _items.TryGetValue(id, out var preview) ? preview : item;

    public void SetBatch(string id, string batchId) {
        lock (_gate) if (_items.TryGetValue(id, out var item)) _items[id] = item with { BatchId = batchId };
    }

    public void SetUploader(string id, string memberId) {
        lock (_gate) if (_items.TryGetValue(id, out var item)) _items[id] = item with { UploadedByRemoteId = memberId };
    }

    /// <summary>
    /// Ids are collected before removal because Remove mutates _items. The result lists every id
    /// that matched at the start.
    /// </summary>
    public string[] RemoveForUploader(string memberId) {
        lock (_gate) {
            var ids = _items.Where(pair => pair.Value.UploadedByRemoteId == memberId).Select(pair => pair.Key).ToArray();
            foreach (var id in ids) Remove(id); return ids;
        }
    }

    /// <summary>
    /// The lock is re-entrant, so the recursive Remove calls below run under the same hold. The
    /// item leaves _items first, so its own references do not count when deciding whether a child
    /// is still used. A child owned by a different uploader is kept.
    /// </summary>
    public void Remove(string id) {
        lock (_gate) {
            if (!_items.TryRemove(id, out var item)) return;
            _storedBytes -= item.Length; _recent.Remove(id);
            // Falls back to the newest remaining tracked id, or null.
            if (_lastId == id) _lastId = _recent.LastOrDefault();
            try { File.Delete(item.Path); } catch (IOException) { }
            foreach (var child in new[] { item.PosterStreamId, item.ThumbnailStreamId }.Where(value => value is not null).Distinct()) {
                if (!_items.TryGetValue(child!, out var owned) || owned.UploadedByRemoteId != null && owned.UploadedByRemoteId != item.UploadedByRemoteId) continue;
                if (!_items.Values.Any(value => value.PosterStreamId == child || value.ThumbnailStreamId == child)) Remove(child!);
            }
        }
    }
    /// <summary>
    /// replaceContent also limits the upload to images and replaces the thumbnail outright. The
    /// item keeps its id, batch and uploader while its file, size and version change.
    /// </summary>
    public async Task<ImageItem> ReplaceAsync(string id, Stream source, string filename, int width, int height, string? thumbnailId, CancellationToken cancellation, Func<bool>? mayCommit = null, int? expectedVersion = null, bool replaceContent = false) {
        long generation;
        lock (_gate) {
            if (!_items.ContainsKey(id)) throw new KeyNotFoundException("Media not found");
            generation = _generation;
        }
        var media = await WriteCandidateAsync(source, filename, cancellation, () => { lock (_gate) return _generation == generation && mayCommit?.Invoke() != false; }, replaceContent);
        var item = media.Item;
        string? oldPath = null, stalePreviewPath = null, stalePosterPath = null, discardedPosterPath = null;
        try {
            lock (_gate) {
                // Every refusal here surfaces as KeyNotFoundException.
                if (generation != _generation || !_items.TryGetValue(id, out var existing)) throw new KeyNotFoundException("Media was cleared during upgrade");
                if (mayCommit?.Invoke() == false) throw new KeyNotFoundException("The photo batch was superseded");
                if (expectedVersion is { } expected && existing.Version != expected) throw new KeyNotFoundException("This photo changed during the upload. Select it again and retry.");
                ValidateThumbnail(thumbnailId);
                ImageItem? staleThumbnail = null;
                // The old thumbnail is treated as stale only when a new one is supplied or the
                // content is replaced.
                if (thumbnailId is not null || replaceContent) {
                    var old = existing.ThumbnailStreamId;
                    if (old is not null && old != thumbnailId) _items.TryGetValue(old, out staleThumbnail);
                }
                var isVideo = item.ContentType.StartsWith("video/", StringComparison.Ordinal);
                // A poster set by hand survives replacement of a video. A generated one is swapped
                // for the new video's poster.
                var keepPoster = isVideo && existing.PosterStreamId is not null && !existing.GeneratedPoster;
                var posterId = keepPoster ? existing.PosterStreamId : item.PosterStreamId;
                ImageItem? stalePoster = null;
                if (existing.PosterStreamId is { } previousPoster && previousPoster != posterId) _items.TryGetValue(previousPoster, out stalePoster);
                var replacementPoster = keepPoster ? null : media.Poster;
                // With 500 stored, old file 100, new file 120, stale thumbnail 1, stale poster 2
                // and new poster 3, size is 500-100+120-1-2+3 = 520.
                var size = _storedBytes - existing.Length + item.Length -
                           (staleThumbnail?.Length ?? 0) - (stalePoster?.Length ?? 0) +
                           (replacementPoster?.Length ?? 0);
                if (size > _maxSessionBytes) throw new InvalidDataException("Display storage is full (1 GB). Clear the display first.");
                var replacement = item with {
                    Version = existing.Version + 1,
                    // Keep a photo's established layout when the caller has no usable dimensions.
                    Width = width > 0 ? width : replaceContent ? item.Width : existing.Width,
                    Height = height > 0 ? height : replaceContent ? item.Height : existing.Height,
                    PosterStreamId = posterId,
                    GeneratedPoster = !keepPoster && item.GeneratedPoster,
                    ThumbnailStreamId = replaceContent ? thumbnailId : thumbnailId ?? existing.ThumbnailStreamId,
                    BatchId = existing.BatchId,
                    UploadedByRemoteId = existing.UploadedByRemoteId,
                    ManuallyReplaced = existing.ManuallyReplaced || replaceContent
                };
                // For video, the probed dimensions override any caller-supplied size.
                if (isVideo) replacement = replacement with { Width = item.Width, Height = item.Height };
                _items[id] = replacement;
                _storedBytes = size;
                oldPath = existing.Path;
                if (replacementPoster is not null) _items[Path.GetFileName(replacementPoster.Path)] = replacementPoster;
                else if (media.Poster is not null) discardedPosterPath = media.Poster.Path;
                // The stale bytes were already subtracted in size, so the entries are removed
                // without adjusting _storedBytes again.
                if (stalePoster is not null && existing.PosterStreamId is not null) { _items.TryRemove(existing.PosterStreamId, out _); stalePosterPath = stalePoster.Path; }
                if (staleThumbnail is not null && existing.ThumbnailStreamId is not null) { _items.TryRemove(existing.ThumbnailStreamId, out _); stalePreviewPath = staleThumbnail.Path; }
                return replacement;
            }
        } catch {
            Discard(media);
            throw;
        } finally {
            // Runs after the lock is released. On failure paths these paths are still null, so
            // nothing is deleted.
            if (oldPath is not null) try { File.Delete(oldPath); } catch (IOException) { }
            if (stalePreviewPath is not null) try { File.Delete(stalePreviewPath); } catch (IOException) { }
            if (stalePosterPath is not null) DeleteFile(stalePosterPath);
            if (discardedPosterPath is not null) DeleteFile(discardedPosterPath);
        }
    }

    public List<string> GetRecentIds(int max = 20) {
        // Newest first. max is clamped to 1 through 20, so 0 yields one id.
        lock (_gate) return _recent.AsEnumerable().Reverse().Take(Math.Clamp(max, 1, 20)).ToList();
    }

    /// <summary>
    /// LastId and the lookup are taken separately, so an entry removed between the two steps gives
    /// false.
    /// </summary>
    public bool TryGetLast(out string id, out ImageItem? item) {
        id = LastId ?? "";
        return TryGet(id, out item);
    }

    public void ClearAll() {
        lock (_gate) {
            // Bumping the generation makes in-flight uploads fail at commit, and their own catch
            // blocks delete their files.
            _generation++;
            foreach (var item in _items.Values) try { File.Delete(item.Path); } catch (IOException) { }
            _items.Clear();
            _recent.Clear();
            _lastId = null;
            _storedBytes = 0;
        }
    }
}
