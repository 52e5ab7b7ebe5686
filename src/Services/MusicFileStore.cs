/*
 * Keeps at most one current music file on disk and hands out time-limited playback leases for it.
 * An upload takes a ticket from BeginUpload, streams into a staging file through StageAsync, and
 * becomes current only through Commit, which checks the ticket's generation and order against the
 * store's state under _gate. ClearAll raises the generation, so uploads that started before it can
 * no longer commit. Every commit or clear drops all leases. Files live in a directory named after
 * the process id, and CleanAbandonedSessions removes such directories once their process is gone.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public sealed partial class MusicFileStore
{
    public const long MaxFileBytes = 64L * 1024L * 1024L;
    public const int LeaseMinutes = 30;

    /// <summary>
    /// The name is the process id, a dash and 32 hex digits, which is the exact shape
    /// CleanAbandonedSessions matches when it looks for directories left by dead processes.
    /// </summary>
    private readonly string _directory = Path.Combine(Root, $"{Environment.ProcessId}-{Guid.NewGuid():N}");
    private readonly object _gate = new();
    private readonly Dictionary<string, PlaybackLease> _leases = new();
    private MusicItem? _current;
    private int _inFlight;
    /// <summary>
    /// _generation changes only in ClearAll, _uploadOrder numbers each ticket, and _committedOrder
    /// holds the order of the last commit, so an older upload cannot replace a newer one.
    /// </summary>
    private long _generation;
    private long _uploadOrder;
    private long _committedOrder;

    private static string Root => Path.GetFullPath(
        Environment.GetEnvironmentVariable("LANSAZA_MUSIC_ROOT") ?? Path.Combine(Path.GetTempPath(), "lansaza-music"));

    public UploadTicket BeginUpload()
    {
        lock (_gate)
        {
            // Only two uploads can run at once. The slot comes back when the ticket is disposed,
            // not when staging ends, so a caller holding its own ticket keeps the slot until it
            // disposes it.
            if (_inFlight >= 2) throw new UploadBusyException();
            _inFlight++;
            return new UploadTicket(this, _generation, ++_uploadOrder);
        }
    }

    public async Task<StagedMusic> StageAsync(Stream source, string filename, CancellationToken cancellation, UploadTicket? callerTicket = null)
    {
        // When no ticket is passed, the method takes one and releases it on return. A ticket
        // passed in stays owned by the caller, who must dispose it.
        using var ownTicket = callerTicket is null ? BeginUpload() : null;
        var ticket = callerTicket ?? ownTicket!;
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"music_{Guid.NewGuid():N}");
        try
        {
            long length = 0;
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536, true))
            {
                var buffer = new byte[65_536];
                int count;
                while ((count = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    length += count;
                    // The limit is checked before each write, so the file never grows past it. At
                    // 64 MB, which is 67,108,864 bytes, a chunk that brings the total to
                    // 67,108,865 is refused.
                    if (length > MaxFileBytes) throw new InvalidDataException("Music exceeds the 64 MB limit.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                }
            }
            // Files under 12 bytes are refused after writing, and the catch below deletes them.
            if (length < 12) throw new InvalidDataException("This audio file is empty or incomplete.");
            // Backslashes become slashes first, so GetFileName strips directory parts on any
            // platform. A name such as dir\song.mp3 becomes song.mp3.
            filename = Path.GetFileName(filename.Replace('\\', '/'));
            if (filename.Length > 180) filename = filename[..180];
            var type = DetectType(path, filename);
            // The id is the random staging file name, so it never comes from the client.
            var item = new MusicItem(Path.GetFileName(path), path, type, filename, length);
            return new StagedMusic(item, ticket.Generation, ticket.Order);
        }
        catch
        {
            // Any failure removes the partial file before the exception is rethrown, whether it is
            // cancellation, the size limit or a too-short file.
            Delete(path);
            throw;
        }
    }

    public MusicTrack Commit(StagedMusic candidate)
    {
        MusicItem? old;
        lock (_gate)
        {
            // Refuses uploads that began before a ClearAll, and uploads older than the last one
            // committed; an equal order passes. For example, A gets order 1 and B gets order 2. B
            // commits, so _committedOrder becomes 2, and A's commit then fails because 1 < 2.
            if (candidate.Generation != _generation || candidate.Order < _committedOrder)
            {
                throw new InvalidDataException("The soundtrack changed during upload. Your current music has been kept.");
            }
            old = _current;
            _current = candidate.Item;
            _committedOrder = candidate.Order;
            // Setting Committed stops StagedMusic.Dispose from deleting the file that is now
            // current.
            candidate.Committed = true;
            // All leases point at the replaced item, so they are all dropped.
            _leases.Clear();
        }
        // The old file is deleted after the lock is released, so disk I/O does not hold _gate.
        if (old is not null) Delete(old.Path);
        return new MusicTrack(candidate.Item.Id, candidate.Item.Filename, candidate.Item.ContentType);
    }

    public PlaybackLease Lease(string id, string principal, Func<bool> authorized, string? remoteToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            if (_current?.Id != id) throw new KeyNotFoundException("Music was replaced or stopped.");
            // Removes expired leases and leases whose authorization callback now returns false,
            // before the cap of eight is counted.
            foreach (var key in _leases.Where(pair => pair.Value.ExpiresAtMs <= now || !pair.Value.Authorized()).Select(pair => pair.Key).ToArray())
            {
                _leases.Remove(key);
            }

            var existing = _leases.Values.FirstOrDefault(lease => lease.Principal == principal && lease.ItemId == id);
            var replacement = new PlaybackLease(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), id, principal, authorized, remoteToken);
            // When a principal renews a lease on the same item, it keeps its original key,
            // callback and remote token, and the replacement built just above is discarded.
            var lease = existing ?? replacement;
            // Each call sets expiry to now plus 1,800,000 ms, which is 30 minutes.
            lease.ExpiresAtMs = now + (long)TimeSpan.FromMinutes(LeaseMinutes).TotalMilliseconds;
            // The cap blocks only principals that hold no lease yet, so a renewal passes even when
            // eight leases exist.
            if (_leases.Count >= 8 && existing is null)
            {
                throw new InvalidDataException("Too many active music players. Reconnect the Display.");
            }
            _leases[lease.Key] = lease;
            return lease;
        }
    }

    public bool TryLease(string id, string key, out MusicItem? item, out PlaybackLease? lease)
    {
        item = null;
        lease = null;
        lock (_gate)
        {
            if (_current?.Id != id ||
                !_leases.TryGetValue(key, out var found) ||
                found.ItemId != id ||
                found.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                return false;
            }
            item = _current;
            lease = found;
        }
        // The authorization callback runs outside the lock, so it cannot stall other store calls.
        // The item and lease are set even when it returns false.
        return lease.Authorized();
    }

    public void ClearAll()
    {
        MusicItem? old;
        lock (_gate)
        {
            // Raising the generation makes every earlier ticket fail its check in Commit.
            _generation++;
            old = _current;
            _current = null;
            _leases.Clear();
        }
        if (old is not null) Delete(old.Path);
    }

    public static void CleanAbandonedSessions()
    {
        if (!Directory.Exists(Root)) return;
        // The trailing separator stops a sibling path such as lansaza-music2 from matching the
        // prefix.
        var prefix = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var directory in Directory.EnumerateDirectories(Root))
        {
            try
            {
                var name = Path.GetFileName(directory);
                // Skips anything that does not have this store's directory shape, that resolves
                // outside the root, or that is a reparse point.
                if (!Regex.IsMatch(name, @"^\d+-[a-f0-9]{32}$") ||
                    !Path.GetFullPath(directory).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                var owner = name.Split('-')[0];
                if (!int.TryParse(owner, out var pid))
                {
                    continue;
                }
                try
                {
                    // A running process with that id keeps its directory. GetProcessById throws
                    // ArgumentException when no such process runs, and that case falls through to
                    // deletion, while a Win32Exception skips the directory.
                    using var process = Process.GetProcessById(pid);
                    continue;
                }
                catch (ArgumentException)
                {
                }
                catch (Win32Exception)
                {
                    continue;
                }
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    // Only staging files are deleted. The non-recursive Directory.Delete then
                    // fails silently if anything else remains.
                    if (Regex.IsMatch(Path.GetFileName(file), @"^music_[a-f0-9]{32}$")) Delete(file);
                }
                try
                {
                    Directory.Delete(directory, false);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// I/O and permission errors are ignored, which leaves the file in place instead of failing the
    /// caller.
    /// </summary>
    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public sealed record MusicItem(string Id, string Path, string ContentType, string Filename, long Length);
    public sealed class UploadBusyException : Exception { public UploadBusyException() : base("Two music files are already arriving. Wait for an upload to finish.") { } }
    public sealed class UploadTicket(MusicFileStore owner, long generation, long order) : IDisposable
    {
        private int _disposed;
        public long Generation { get; } = generation;
        public long Order { get; } = order;
        /// <summary>
        /// Interlocked.Exchange makes the slot release happen only once, even if Dispose is called
        /// twice or from two threads.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) lock (owner._gate) { owner._inFlight--; } }
    }
    public sealed class StagedMusic(MusicItem item, long generation, long order) : IDisposable
    {
        public MusicItem Item { get; } = item;
        public long Generation { get; } = generation;
        public long Order { get; } = order;
        public bool Committed { get; set; }
        /// <summary>
        /// Deletes the staged file unless Commit has taken it over.
        /// </summary>
        public void Dispose() { if (!Committed) Delete(Item.Path); }
    }
    public sealed class PlaybackLease(string key, string itemId, string principal, Func<bool> authorized, string? remoteToken)
    {
        public string Key { get; } = key;
        public string ItemId { get; } = itemId;
        public string Principal { get; } = principal;
        public Func<bool> Authorized { get; } = authorized;
        public string? RemoteToken { get; } = remoteToken;
        /// <summary>
        /// Unix milliseconds, set by Lease and compared with the current time during pruning and in
        /// TryLease.
        /// </summary>
        public long ExpiresAtMs { get; set; }
    }
}
