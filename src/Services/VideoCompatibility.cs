/*
 * Prepares an uploaded video for playback. It reads the stream details with ffprobe, or by parsing
 * ffmpeg's log when ffprobe is absent, and keeps the file unchanged when it already fits the
 * H.264/AAC MP4 limits. Otherwise it re-encodes to H.264/AAC MP4 within a 1920×1080 box at 30 fps
 * and verifies the result. A single semaphore slot lets only one preparation run at a time. The
 * caller's active callback is polled while queued and while child processes run, so an abandoned
 * request stops with InterruptedException. Temporary converted and poster files sit beside the
 * input and are deleted on failure; on success they pass to the returned Prepared record.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaZa.Api.Services;

public static class VideoCompatibility
{
    /// <summary>
    /// Caps what is kept from each child's stdout or stderr; output past this is still read and
    /// discarded, so the pipe keeps draining.
    /// </summary>
    private const int MaxDiagnosticCharacters = 64 * 1024;
    /// <summary>
    /// One permit, so at most one preparation gets past the wait at a time; it is released in
    /// PrepareAsync's finally block only when it was actually taken.
    /// </summary>
    private static readonly SemaphoreSlim Slot = new(1, 1);

    /// <summary>
    /// An environment setting wins and must name an existing file, otherwise this throws rather
    /// than falling back to PATH. Without a setting, PATH entries are tried in order, with quotes
    /// stripped and ".exe" appended on Windows; null means the tool was not found.
    /// </summary>
    private static string? Executable(string setting, string name)
    {
        var configured = Environment.GetEnvironmentVariable(setting);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var configuredPath = Path.GetFullPath(configured);
            if (!File.Exists(configuredPath))
                throw new InvalidDataException("The configured video conversion tool is unavailable on this server.");
            return configuredPath;
        }
        var pathDirectories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.None);
        foreach (var directory in pathDirectories)
        {
            if (string.IsNullOrWhiteSpace(directory)) continue;
            var candidate = Path.Combine(directory.Trim('"'), name + (OperatingSystem.IsWindows() ? ".exe" : ""));
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }
    /// <summary>
    /// No extension is given; every command writing to these paths sets the output format
    /// explicitly with -f.
    /// </summary>
    private static string NewFile(string input) => Path.Combine(Path.GetDirectoryName(input)!, "media_" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Best effort: IO and access errors are swallowed so cleanup in a finally block cannot replace
    /// the exception already in flight.
    /// </summary>
    private static void Delete(string? path)
    {
        if (path is null) return;
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// InterruptedException derives from OperationCanceledException, and PrepareAsync rethrows it
    /// unchanged before its timeout handlers can relabel it.
    /// </summary>
    private static void Check(Func<bool> active)
    {
        if (!active()) throw new InterruptedException("Video preparation stopped because the screen was cleared or the Remote disconnected.");
    }
    /// <summary>
    /// Shared demuxer arguments for probing, conversion and poster extraction. They allow only file
    /// and pipe protocols, limit threads and single allocations to 128 MB, and force the demuxer
    /// from the content type: matroska for WebM, and mov for everything else, with external data
    /// references and absolute paths turned off.
    /// </summary>
    private static List<string> Input(string path, string contentType)
    {
        var arguments = new List<string> { "-protocol_whitelist", "file,pipe", "-threads", "2", "-max_alloc", (128 * 1024 * 1024).ToString() };
        if (contentType == "video/webm") arguments.AddRange(["-f", "matroska"]);
        else arguments.AddRange(["-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0"]);
        arguments.AddRange(["-i", path]);
        return arguments;
    }
    /// <summary>
    /// Returns null when ffmpeg cannot be found; ffprobe is optional. The timeout setting is
    /// clamped to 5–300 seconds and defaults to 180, so "2" becomes 5 and "900" becomes 300; it
    /// also covers time spent queued for the slot.
    /// </summary>
    public static async Task<Prepared?> PrepareAsync(string input, string contentType, Func<bool> active, CancellationToken cancellation)
    {
        var ffmpeg = Executable("LANSAZA_FFMPEG", "ffmpeg");
        if (ffmpeg is null) return null;
        var ffprobe = Executable("LANSAZA_FFPROBE", "ffprobe");
        var configuredTimeout = int.TryParse(Environment.GetEnvironmentVariable("LANSAZA_VIDEO_TIMEOUT_SECONDS"), out var seconds) ? Math.Clamp(seconds, 5, 300) : 180;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(configuredTimeout));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, timeout.Token);
        var entered = false;
        string? converted = null, poster = null;
        // Catch order matters: interruption passes through untouched, then cancellation caused
        // only by the timeout is reported as a timeout, and other internal cancellations such as
        // ProbeAsync's 15-second limit get a generic message. Cancellation from the caller's own
        // token propagates unchanged.
        try
        {
            // The slot wait polls every 100 ms instead of blocking, so an abandoned request is
            // noticed even while queued behind another one.
            Check(active);
            while (!await Slot.WaitAsync(100, linked.Token)) Check(active);
            // Set only after the wait succeeds, so finally never releases a permit this call did
            // not take.
            entered = true;
            Check(active);
            var info = await ProbeAsync(ffmpeg, ffprobe, input, contentType, active, linked.Token);
            // Each side must be 1–4096 and the pixel count at most 4096×4096; the long cast keeps
            // the product from overflowing int.
            if (info.Width is < 1 or > 4096 || info.Height is < 1 or > 4096 || (long)info.Width * info.Height > 16_777_216)
                throw new InvalidDataException("Choose a video up to 4K resolution, or export a smaller copy from Photos.");
            // Conditions for keeping the file unchanged: H.264 8-bit 4:2:0 with AAC or no audio,
            // SDR, unrotated, at most 30.1 fps (so 29.97 passes), a listed profile, level up to 41
            // (4.1), 1–8,000,000 bps, and fitting 1920×1080 in either orientation. For example,
            // 1080×1920 portrait passes.
            var safe = contentType == "video/mp4" && info.Codec == "h264" &&
                (info.PixelFormat is "yuv420p" or "yuvj420p") &&
                (info.AudioCodec is null or "aac") && !info.Hdr && Math.Abs(info.Rotation) < .01 &&
                info.Fps is > 0 and <= 30.1 && info.Profile is "Baseline" or "Constrained Baseline" or "Main" or "High" &&
                info.Level is > 0 and <= 41 && info.Bitrate is > 0 and <= 8_000_000 && Math.Max(info.Width, info.Height) <= 1920 && Math.Min(info.Width, info.Height) <= 1080;
            var output = input;
            if (!safe)
            {
                // Conversion is tried only for a known duration of up to 600 s and a source of at
                // most 240 fps.
                if (!double.IsFinite(info.Duration) || info.Duration <= 0 || info.Duration > 600 || info.Fps > 240)
                    throw new InvalidDataException("This video needs conversion. Choose a clip up to 10 minutes and 240 fps, or export it as MP4/H.264.");
                converted = NewFile(input);
                // The box follows the rotation-aware display orientation: landscape fits
                // 1920×1080, portrait 1080×1920. min(...,iw) never upscales, so 3840×2160 becomes
                // 1920×1080 while 720×480 stays as it is. Even dimensions suit yuv420p.
                var landscape = info.DisplayWidth >= info.DisplayHeight;
                var videoFilter = $"scale=w='min({(landscape ? 1920 : 1080)},iw)':h='min({(landscape ? 1080 : 1920)},ih)':force_original_aspect_ratio=decrease:force_divisible_by=2,setsar=1";
                // PQ or HLG sources are linearised, tone-mapped and returned to BT.709 limited
                // range before scaling.
                if (info.Hdr) videoFilter =
                    "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=mobius:desat=0,zscale=t=bt709:m=bt709:r=tv," + videoFilter;
                var conversionArguments = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error", "-filter_threads", "2" };
                conversionArguments.AddRange(Input(input, contentType));
                // Keeps the first video track and the first audio track if there is one (the "?"
                // makes it optional), and strips metadata, chapters, subtitles and data. The
                // encoder settings mirror the safe-file limits: 30 fps, High at level 4.1,
                // yuv420p, 8M maxrate, and stereo 48 kHz AAC.
                conversionArguments.AddRange(["-map", "0:v:0", "-map", "0:a:0?", "-map_metadata", "-1", "-map_chapters", "-1", "-sn", "-dn",
                    "-vf", videoFilter, "-r", "30", "-c:v", "libx264", "-preset", "veryfast", "-crf", "22",
                    "-profile:v", "high", "-level:v", "4.1", "-pix_fmt", "yuv420p", "-threads", "2", "-maxrate", "8M", "-bufsize", "16M",
                    "-c:a", "aac", "-b:a", "160k", "-ac", "2", "-ar", "48000"]);
                // Tags the tone-mapped output as BT.709 so players read the colours as SDR.
                if (info.Hdr) conversionArguments.AddRange(["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709", "-color_range", "tv"]);
                // faststart puts the index first for streaming. The size cap is one byte over the
                // maximum, so an output that hits the cap is longer than allowed and gets rejected
                // below.
                conversionArguments.AddRange(["-movflags", "+faststart", "-fs", (MediaFileStore.MaxFileBytes + 1).ToString("0", CultureInfo.InvariantCulture), "-f", "mp4", converted]);
                var conversion = await RunAsync(ffmpeg, conversionArguments, active, linked.Token);
                if (conversion.ExitCode != 0 || !File.Exists(converted) || new FileInfo(converted).Length is <= 0 or > MediaFileStore.MaxFileBytes)
                    throw new InvalidDataException("This video could not be converted within the 256 MB limit. Export a smaller MP4/H.264 clip.");
                // Re-probes the output. Durations must agree within max(0.75 s, two source
                // frames): at 24 fps, 2/24 ≈ 0.08 s, so 0.75 s applies; a 0 fps reading is treated
                // as 1 fps, giving 2 s.
                var convertedInfo = await ProbeAsync(ffmpeg, ffprobe, converted, "video/mp4", active, linked.Token);
                if (convertedInfo.Codec != "h264" || convertedInfo.PixelFormat != "yuv420p" ||
                    convertedInfo.AudioCodec is not (null or "aac") || Math.Abs(convertedInfo.Duration - info.Duration) > Math.Max(.75, 2.0 / Math.Max(1, info.Fps)))
                    throw new InvalidDataException("The converted video could not be verified. Keep a shorter MP4/H.264 copy.");
                // From here on, the metadata describes the converted file that will be returned.
                info = convertedInfo;
                output = converted;
            }
            Check(active);
            poster = NewFile(input);
            var posterArguments = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "error", "-filter_threads", "1" };
            // A converted output is always MP4, so the mov demuxer is used; an unchanged file
            // keeps its own content type.
            posterArguments.AddRange(Input(output, safe ? contentType : "video/mp4"));
            // Extracts one frame scaled to fit 640×640 as a JPEG. -update 1 writes a single file
            // instead of a numbered sequence.
            posterArguments.AddRange(["-map", "0:v:0", "-map_metadata", "-1", "-frames:v", "1", "-vf", "scale=w='min(640,iw)':h='min(640,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2",
                "-an", "-sn", "-dn", "-c:v", "mjpeg", "-q:v", "3", "-threads", "1", "-f", "image2", "-update", "1", poster]);
            var stillResult = await RunAsync(ffmpeg, posterArguments, active, linked.Token);
            // Size must be between 3 bytes and 2 MB; the 3-byte minimum guarantees the marker read
            // below can complete.
            if (stillResult.ExitCode != 0 || !File.Exists(poster) || new FileInfo(poster).Length is < 3 or > 2 * 1024 * 1024)
                throw new InvalidDataException("A video preview could not be prepared. Export this clip as MP4/H.264 and try again.");
            // The poster must begin with the JPEG start-of-image marker followed by another marker
            // prefix.
            await using (var signature = File.OpenRead(poster))
            {
                var header = new byte[3];
                await signature.ReadExactlyAsync(header, linked.Token);
                if (header[0] != 0xFF || header[1] != 0xD8 || header[2] != 0xFF)
                    throw new InvalidDataException("The video preview is invalid.");
            }
            Check(active);
            // Clearing the locals hands both files to the caller, so finally deletes nothing on
            // success.
            var prepared = new Prepared(output, poster, info, !safe);
            poster = null; converted = null;
            return prepared;
        }
        catch (InterruptedException) { throw; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && timeout.IsCancellationRequested)
        { throw new InvalidDataException("Video preparation timed out. Choose a shorter clip or export MP4/H.264 before uploading."); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { throw new InvalidDataException("Video information could not be read quickly. Export a new MP4/H.264 copy from Photos."); }
        finally { Delete(converted); Delete(poster); if (entered) Slot.Release(); }
    }

    /// <summary>
    /// Runs under its own 15-second limit linked to the caller's token. It prefers ffprobe's JSON
    /// output; without ffprobe it parses the stream lines ffmpeg logs while opening the input.
    /// </summary>
    public static async Task<VideoInfo> ProbeAsync(string ffmpeg, string? ffprobe, string path, string contentType, Func<bool> active, CancellationToken cancellation)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        if (ffprobe is not null)
        {
            var arguments = new List<string> { "-v", "error" };
            arguments.AddRange(Input(path, contentType));
            // Requests only the fields VideoInfo needs: per-stream codec data, the rotation side
            // data, and format-level duration and bitrate.
            arguments.AddRange(["-show_entries", "stream=codec_type,codec_name,pix_fmt,profile,level,width,height,avg_frame_rate,color_transfer,bit_rate:stream_side_data=rotation:format=duration,bit_rate",
                "-of", "json"]);
            var (probeCode, metadata, _) = await RunAsync(ffprobe, arguments, active, limit.Token);
            if (probeCode != 0) throw new InvalidDataException("The video could not be read. Export a new copy from Photos.");
            try
            {
                using var document = JsonDocument.Parse(metadata);
                var root = document.RootElement;
                // A missing "streams" or "format" throws KeyNotFoundException, and a non-array
                // throws InvalidOperationException; both are mapped to messages below.
                var streams = root.GetProperty("streams").EnumerateArray().ToArray();
                // FirstOrDefault yields a default JsonElement whose kind is Undefined, which is
                // how a missing stream is detected.
                var video = streams.FirstOrDefault(stream => Text(stream, "codec_type") == "video");
                if (video.ValueKind == JsonValueKind.Undefined) throw new InvalidDataException("This file does not contain video.");
                var audio = streams.FirstOrDefault(stream => Text(stream, "codec_type") == "audio");
                // Rotation comes from the first side-data entry; without side data it is 0.
                var rotation = video.TryGetProperty("side_data_list", out var sideData) ? sideData.EnumerateArray().Select(entry => Number(entry, "rotation")).FirstOrDefault() : 0;
                // Missing numbers become 0 through Number, so an absent bitrate fails the safe
                // check, which requires a value above 0.
                return new VideoInfo(Text(video, "codec_name"), Text(video, "pix_fmt"), (int)Number(video, "width"), (int)Number(video, "height"),
                    Rate(Text(video, "avg_frame_rate")), Number(root.GetProperty("format"), "duration"),
                    audio.ValueKind == JsonValueKind.Undefined ? null : Text(audio, "codec_name"),
                    Text(video, "color_transfer") is "smpte2084" or "arib-std-b67",
                    rotation, Text(video, "profile"), (int)Number(video, "level"), Number(root.GetProperty("format"), "bit_rate"));
            }
            catch (JsonException) { throw new InvalidDataException("The video metadata could not be read."); }
            catch (InvalidOperationException) { throw new InvalidDataException("The video metadata is incomplete."); }
            catch (KeyNotFoundException) { throw new InvalidDataException("The video metadata is incomplete."); }
        }
        // The fallback copies zero seconds to the null muxer, so ffmpeg logs input details at info
        // level without decoding; the larger probe and analyse sizes help it find stream
        // parameters.
        var fallbackArguments = new List<string> { "-nostdin", "-hide_banner", "-loglevel", "info", "-probesize", "10000000", "-analyzeduration", "10000000" };
        fallbackArguments.AddRange(Input(path, contentType));
        fallbackArguments.AddRange(["-map", "0:v:0", "-map", "0:a:0?", "-t", "0", "-c", "copy", "-f", "null", "-"]);
        var (code, _, text) = await RunAsync(ffmpeg, fallbackArguments, active, limit.Token);
        if (code != 0) throw new InvalidDataException("The video could not be read. Export a new copy from Photos.");
        // Only text before the stream mapping describes the input; later lines may describe
        // outputs.
        var headers = text.Split("Stream mapping:")[0];
        var videoLine = headers.Split('\n').FirstOrDefault(value => value.Contains("Video:", StringComparison.Ordinal)) ?? "";
        var codec = Match(videoLine, @"Video:\s*([^\s,(]+)");
        var pixelFormat = Match(videoLine, @",\s*(yuv[a-z0-9]+|gbr[a-z0-9]+|nv12|p010le)(?:\(|,)");
        // Requires a separator on both sides of WxH, so digits inside longer tokens are not taken
        // as dimensions.
        var dimensions = Regex.Match(videoLine, @"(?:\s|,)(\d{1,5})x(\d{1,5})(?:\s|,|\[)");
        if (!dimensions.Success || string.IsNullOrWhiteSpace(codec)) throw new InvalidDataException("This file does not contain a readable video track.");
        var audioLine = headers.Split('\n').FirstOrDefault(value => value.Contains("Audio:", StringComparison.Ordinal));
        var duration = Match(headers, @"Duration:\s*(\d+:\d+:\d+(?:\.\d+)?)");
        // Both the fps and tbr figures are parsed and the larger one is used; a missing figure
        // counts as 0.
        var fps = Rate(Match(videoLine, @"(\d+(?:\.\d+)?)\s*fps"));
        var tbr = Rate(Match(videoLine, @"(\d+(?:\.\d+)?)\s*tbr"));
        var sideRotation = Match(headers, @"rotation of\s+(-?\d+(?:\.\d+)?)\s+degrees");
        // Profile and level are not in the log, so for H.264 outside WebM they are read from the
        // file's avcC box.
        var profile = codec == "h264" && contentType != "video/webm" ? AvcProfile(path) : (Profile: "", Level: 0);
        // "00:01:05.50" parses as 65.5 s; a missing or unparsable duration becomes 0.
        var seconds = TimeSpan.TryParse(duration, CultureInfo.InvariantCulture, out var parsed) ? parsed.TotalSeconds : 0;
        // Bitrate is estimated from file size: 5,000,000 bytes over 10 s gives 4,000,000 bps. It
        // is 0 when the duration is unknown.
        return new VideoInfo(codec, pixelFormat, int.Parse(dimensions.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(dimensions.Groups[2].Value, CultureInfo.InvariantCulture),
            Math.Max(fps, tbr), seconds, audioLine is null ? null : Match(audioLine, @"Audio:\s*([^\s,(]+)"),
            videoLine.Contains("smpte2084", StringComparison.Ordinal) || videoLine.Contains("arib-std-b67", StringComparison.Ordinal), Rate(sideRotation), profile.Profile, profile.Level, seconds > 0 ? new FileInfo(path).Length * 8 / seconds : 0);
    }
    /// <summary>
    /// Walks ISO BMFF boxes looking for the first avcC record, returning ("", 0) on malformed data
    /// or IO errors. The visited counter is shared across recursion and caps the walk at 4096
    /// boxes, and depth is capped at 12.
    /// </summary>
    private static (string Profile, int Level) AvcProfile(string path)
    {
        using var stream = File.OpenRead(path);
        var visited = 0;
        try { return FirstAvcc(0, stream.Length, 0); }
        catch (IOException) { return ("", 0); }

        (string Profile, int Level) FirstAvcc(long start, long end, int depth)
        {
            if (depth > 12) return ("", 0);
            var header = new byte[16];
            // The loop step is empty; at advances by each box's size at the bottom.
            for (var at = start; at + 8 <= end && ++visited <= 4096; at += 0)
            {
                stream.Position = at;
                stream.ReadExactly(header.AsSpan(0, 8));
                long size = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
                var headerLength = 8; var type = Encoding.ASCII.GetString(header, 4, 4);
                // Size 1 means a 64-bit size follows the type, giving a 16-byte header.
                if (size == 1)
                {
                    stream.ReadExactly(header.AsSpan(8, 8));
                    var wide = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                    if (wide > long.MaxValue) return ("", 0);
                    size = (long)wide; headerLength = 16;
                }
                // Size 0 means the box runs to the end of the enclosing range.
                if (size == 0) size = end - at;
                // A box that is shorter than its header or overruns its parent ends the whole
                // search.
                if (size < headerLength || size > end - at) return ("", 0);
                var body = at + headerLength;
                // Reads the configuration version (must be 1), profile byte and level byte.
                // Profiles 66, 77 and 100 are named, and any other profile returns "" with its
                // level; level byte 41 means 4.1.
                if (type == "avcC" && size - headerLength >= 4)
                {
                    stream.Position = body; stream.ReadExactly(header.AsSpan(0, 4));
                    if (header[0] != 1) return ("", 0);
                    var profile = header[1] == 66 ? "Baseline" : header[1] == 77 ? "Main" : header[1] == 100 ? "High" : "";
                    return (profile, header[3]);
                }
                // Plain containers are entered directly; stsd skips its version, flags and entry
                // count; avc1/avc3 skip their 78 fixed sample-entry bytes to reach child boxes.
                // Any other box is skipped.
                var skip = type is "moov" or "trak" or "mdia" or "minf" or "stbl" ? 0 : type == "stsd" ? 8 : type is "avc1" or "avc3" ? 78 : -1;
                if (skip >= 0 && body + skip < at + size)
                {
                    var nested = FirstAvcc(body + skip, at + size, depth + 1);
                    // Only a result with a level ends the search; otherwise scanning continues
                    // with the next sibling.
                    if (nested.Level > 0) return nested;
                }
                at += size;
            }
            return ("", 0);
        }
    }

    /// <summary>
    /// Returns "" when there is no match, because a failed match's group is empty.
    /// </summary>
    private static string Match(string value, string pattern) => Regex.Match(value, pattern, RegexOptions.CultureInvariant).Groups[1].Value;
    /// <summary>
    /// A missing key gives "", which Number and Rate turn into 0.
    /// </summary>
    private static string Text(JsonElement value, string key) => value.TryGetProperty(key, out var property) ? property.ToString() : "";
    private static double Number(JsonElement value, string key) => Rate(Text(value, key));
    /// <summary>
    /// Parses plain numbers and fractions: "30000/1001" gives 29.97, "25" gives 25, and a zero
    /// denominator or unparsable text gives 0.
    /// </summary>
    private static double Rate(string text)
    {
        var parts = text.Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var top)) return 0;
        if (parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var bottom))
            return bottom == 0 ? 0 : top / bottom;
        return top;
    }

    /// <summary>
    /// Reads the stream to its end but keeps only the first MaxDiagnosticCharacters characters.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(StreamReader reader, CancellationToken cancellation)
    {
        var text = new StringBuilder();
        var buffer = new char[4096]; int read;
        while ((read = await reader.ReadAsync(buffer, cancellation)) > 0)
            if (text.Length < MaxDiagnosticCharacters) text.Append(buffer, 0, Math.Min(read, MaxDiagnosticCharacters - text.Length));
        return text.ToString();
    }
    /// <summary>
    /// Arguments go through ArgumentList, so no shell quoting is involved. Both pipes are read from
    /// the start, and the active callback is checked every 100 ms while the process runs. On any
    /// exception the process tree is killed, the code waits up to 3 s for it to exit, the readers
    /// are drained, and the exception is rethrown.
    /// </summary>
    private static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string executable, IEnumerable<string> arguments, Func<bool> active, CancellationToken cancellation)
    {
        Check(active); cancellation.ThrowIfCancellationRequested();
        ProcessStartInfo start = new(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = new Process { StartInfo = start };
        // Win32Exception is what Process.Start throws when the executable cannot be launched.
        try { if (!process.Start()) throw new InvalidDataException("The server video tool could not start."); }
        catch (System.ComponentModel.Win32Exception) { throw new InvalidDataException("The server video tool is unavailable."); }
        var output = ReadBoundedAsync(process.StandardOutput, cancellation);
        var error = ReadBoundedAsync(process.StandardError, cancellation);
        try
        {
            var done = process.WaitForExitAsync(cancellation);
            // WhenAny never throws, so cancellation is checked explicitly after each wake-up.
            while (!done.IsCompleted) { Check(active); await Task.WhenAny(done, Task.Delay(100, cancellation)); cancellation.ThrowIfCancellationRequested(); }
            await done; Check(active); return (process.ExitCode, await output, await error);
        }
        catch
        {
            // Killing the whole tree can fail if the process has already exited; those errors are
            // ignored.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            try { await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3)); } catch (TimeoutException) { }
            try { await Task.WhenAll(output, error); } catch (OperationCanceledException) { } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Rotation is in degrees. When its absolute value modulo 180 exceeds 45, width and height swap
    /// for display: -90 swaps, while 180 gives 0 and does not.
    /// </summary>
    public sealed record VideoInfo(string Codec, string PixelFormat, int Width, int Height, double Fps, double Duration, string? AudioCodec, bool Hdr, double Rotation = 0, string Profile = "", int Level = 0, double Bitrate = 0)
    {
        public int DisplayWidth => Math.Abs(Rotation) % 180d > 45 ? Height : Width;
        public int DisplayHeight => Math.Abs(Rotation) % 180d > 45 ? Width : Height;
    }
    /// <summary>
    /// Path is the original input when Converted is false.
    /// </summary>
    public sealed record Prepared(string Path, string PosterPath, VideoInfo Info, bool Converted);
    /// <summary>
    /// Derives from OperationCanceledException so interruption moves through cancellation paths
    /// like any other cancellation.
    /// </summary>
    public sealed class InterruptedException(string message) : OperationCanceledException(message);
}
