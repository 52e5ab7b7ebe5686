/*
 * Shared helpers, plus the upload, video and private-photo tests, all driven over HTTP against an
 * in-process test app. MediaHelp's static constructor points the media store at a fresh temporary
 * directory before any app is built. Its extensions wrap status-and-JSON reads, dotted property
 * paths, uploads, state reads and guest joins, so each test reads as a scenario. MediaFixture and
 * MediaPrivateFixture each keep one app per test class; the second turns private photos on, and
 * that refuses ordinary uploads. Most tests pair a Remote with a Display first, then check
 * statuses, messages and the Display's /api/state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LansaZa.Api.Tests;

/// <summary>Shared helpers for the photo, video, drawing and operation tests.</summary>
internal static class MediaHelp
{
    // The media store reads its root from the process environment, so it is set once for all apps.
    static MediaHelp() => Environment.SetEnvironmentVariable("LANSAZA_MEDIA_ROOT", Directory.CreateTempSubdirectory("lansaza-media").FullName);

    /// <summary>
    /// Building the app through MediaHelp means the static constructor has already set the media
    /// root.
    /// </summary>
    public static TestApp NewApp(params (string Key, string? Value)[] settings) => new(settings);

    /// <summary>Bytes that sniff as JPEG / PNG (the store checks signatures only).</summary>
    public static byte[] Jpeg(int length = 64, byte seed = 1) =>
        [0xFF, 0xD8, 0xFF, 0xE0, .. Enumerable.Range(0, length - 4).Select(i => (byte)(i * seed))];
    /// <summary>
    /// Eight signature bytes followed by zeros. A length under 8 makes the array size negative and
    /// fails.
    /// </summary>
    public static byte[] Png(int length = 48) =>
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. new byte[length - 8]];

    /// <summary>
    /// The file goes in a part named "file", and each extra field goes in its own string part.
    /// </summary>
    public static MultipartFormDataContent Form(byte[] file, string name = "photo.jpg", params (string Key, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(file), "file", name);
        foreach (var (key, value) in fields) form.Add(new StringContent(value), key);
        return form;
    }

    /// <summary>
    /// Adds a second file part, used here for the "thumbnail" preview.
    /// </summary>
    public static MultipartFormDataContent With(this MultipartFormDataContent form, string field, byte[] bytes, string name)
    {
        form.Add(new ByteArrayContent(bytes), field, name);
        return form;
    }

    /// <summary>
    /// Sends the bytes as the whole body and names the file in the X-Filename header. X-Variant,
    /// when given (for example "deferred"), picks how the upload is treated.
    /// </summary>
    public static Task<HttpResponseMessage> UploadRaw(this HttpClient client, byte[] bytes, string filename, string? variant = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image") { Content = new ByteArrayContent(bytes) };
        request.Headers.Add("X-Filename", filename);
        if (variant is not null) request.Headers.Add("X-Variant", variant);
        return client.SendAsync(request);
    }

    /// <summary>Status and JSON body (default when the body is empty).</summary>
    public static async Task<(int Status, JsonElement Json)> Json(this Task<HttpResponseMessage> call)
    {
        // The response is disposed once its text is read, so callers get only the status and the
        // parsed body.
        using var response = await call;
        var text = await response.Content.ReadAsStringAsync();
        // Clone returns an element that does not depend on the parsed document. An empty body
        // gives default, and any property read on it throws.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Follows a dotted property path, e.g. "data.state.mode".</summary>
    public static JsonElement At(this JsonElement element, string path) =>
        path.Split('.').Aggregate(element, (current, name) => current.GetProperty(name));
    /// <summary>
    /// GetProperty throws when a step of the path is missing, so a missing field fails the test
    /// rather than yielding null.
    /// </summary>
    public static string? Str(this JsonElement element, string path) => element.At(path).GetString();

    /// <summary>
    /// Asserts success and returns the new stream id that later media and stream calls use.
    /// </summary>
    public static async Task<string> Upload(this HttpClient remote, byte[] bytes, string name = "photo.jpg")
    {
        var (status, body) = await remote.PostAsync("/api/upload/image", Form(bytes, name)).Json();
        Assert.Equal(200, status);
        return body.Str("data.streamId")!;
    }

    /// <summary>
    /// The state is read as the Display, whose view reflects what is on screen.
    /// </summary>
    public static async Task<JsonElement> State(this Paired paired) =>
        (await paired.Display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state");

    /// <summary>Invites and joins a second (guest) Remote.</summary>
    public static async Task<HttpClient> Guest(this TestApp app, Paired paired)
    {
        // The owner Remote asks for an invite code; a new unauthenticated client then joins with
        // it.
        var (_, invite) = await paired.Remote.PostAsync("/api/remotes/invite", null).Json();
        var guest = app.Client();
        var (status, joined) = await guest.PostAsJsonAsync("/api/remotes/join", new { inviteCode = invite.Str("data.inviteCode") }).Json();
        Assert.Equal(200, status);
        // The token from the join authenticates every later guest request.
        guest.DefaultRequestHeaders.Add("X-LansaZa-Token", joined.Str("token"));
        return guest;
    }

    /// <summary>
    /// Needs ffmpeg on the PATH. It renders a one-second 64x48 test pattern at 10 frames per second
    /// with the given codec arguments into a fresh temporary directory. -nostdin and -y keep it
    /// from waiting on input or prompts.
    /// </summary>
    public static byte[] Ffmpeg(string file, params string[] codec)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("lansaza-video").FullName, file);
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var argument in (string[])["-nostdin", "-y", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10", "-t", "1", .. codec, path])
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Stderr is read to its end before waiting, so a full pipe cannot stall the process.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // Any error text from ffmpeg becomes the failure message.
        Assert.True(process.ExitCode == 0, error);
        return File.ReadAllBytes(path);
    }
}

/// <summary>
/// One app for a whole test class, disposed when the class finishes.
/// </summary>
public sealed class MediaFixture : IDisposable
{
    internal TestApp App { get; } = MediaHelp.NewApp();
    public void Dispose() => App.Dispose();
}

public sealed class MediaUploadTests(MediaFixture fixture) : IClassFixture<MediaFixture>
{
    private readonly TestApp app = fixture.App;
    /// <summary>
    /// A Remote starts with this many available bytes, and the tests compare against it to see
    /// whether anything was stored.
    /// </summary>
    private const long Gigabyte = 1024L * 1024 * 1024;

    [Fact] // Job 10: multipart, raw body and deferred uploads.
    public async Task UploadsShowOnTheDisplayExceptDeferredOnes()
    {
        var p = await app.PairAsync();
        var (status, first) = await p.Remote.PostAsync("/api/upload/image", MediaHelp.Form(MediaHelp.Jpeg(), "a.jpg")).Json();
        Assert.Equal(200, status);
        Assert.Equal("image/jpeg", first.Str("data.contentType"));
        var state = await p.State();
        Assert.Equal("media", state.Str("mode"));
        // One upload switches the Display to media and makes that upload the current image.
        Assert.Equal(first.Str("data.streamId"), state.Str("current.imageStreamId"));

        // A raw body is sniffed, whatever its declared type; two uploads make a collage.
        var (rawStatus, raw) = await p.Remote.UploadRaw(MediaHelp.Png(), "b.png").Json();
        Assert.Equal(200, rawStatus);
        Assert.Equal(("image/png", "b.png"), (raw.Str("data.contentType"), raw.Str("data.filename")));
        state = await p.State();
        // After a second upload the screen shows a collage of both.
        Assert.Equal("collage", state.Str("gallery.layout"));
        Assert.Equal(2, state.At("gallery.items").GetArrayLength());

        // Deferred uploads are stored and listed but do not change the screen.
        var (deferredStatus, _) = await p.Remote.UploadRaw(MediaHelp.Jpeg(seed: 3), "c.jpg", "deferred").Json();
        Assert.Equal(200, deferredStatus);
        // The deferred upload leaves the gallery at two items.
        Assert.Equal(2, (await p.State()).At("gallery.items").GetArrayLength());
        var (_, list) = await p.Remote.GetAsync("/api/gallery/list").Json();
        // The list puts the newest upload first, deferred ones included.
        Assert.Equal(["c.jpg", "b.png", "a.jpg"], list.GetProperty("items").EnumerateArray().Select(i => i.Str("filename")));
    }

    [Fact] // Job 10: X-Variant: progressive batches.
    public async Task ProgressiveBatchBuildsSlideshowAndRefusesRepeatsAndSupersededBatches()
    {
        var p = await app.PairAsync();
        // Index is zero-based out of total, and every part repeats the batch's layout and
        // interval.
        Task<(int Status, JsonElement Json)> Part(string batch, int index, int total, byte seed)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image")
            {
                Content = MediaHelp.Form(MediaHelp.Jpeg(seed: seed), $"{batch}-{index}.jpg",
                    ("batchId", batch), ("index", index.ToString()), ("total", total.ToString()), ("layout", "slideshow"), ("intervalSeconds", "5"))
            };
            request.Headers.Add("X-Variant", "progressive");
            return p.Remote.SendAsync(request).Json();
        }

        // Index 1 arrives first, and the gallery already takes on the batch's layout, id, expected
        // count and interval.
        var (status, body) = await Part("b1", 1, 2, 1);
        Assert.Equal(200, status);
        var gallery = body.At("data.state.gallery");
        Assert.Equal(("slideshow", "b1", 2, 5), (gallery.Str("layout"), gallery.Str("batchId"), gallery.GetProperty("expectedCount").GetInt32(), gallery.GetProperty("intervalSeconds").GetInt32()));
        Assert.Equal(200, (await Part("b1", 0, 2, 2)).Status);
        var items = (await p.State()).At("gallery.items").EnumerateArray().ToArray();
        // Items are ordered by index, not by arrival.
        Assert.Equal(["b1-0.jpg", "b1-1.jpg"], items.Select(i => i.Str("filename")));

        Assert.Equal(409, (await Part("b1", 0, 2, 3)).Status); // same index again
        Assert.Equal(400, (await Part("b1", 2, 2, 3)).Status); // index outside the batch
        Assert.Equal(400, (await Part("b/1", 0, 2, 3)).Status); // invalid batch id
        // Starting batch b2 replaces b1 as the current batch.
        Assert.Equal(200, (await Part("b2", 0, 1, 4)).Status);
        Assert.Equal(409, (await Part("b1", 1, 2, 5)).Status); // the older batch was superseded
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image") { Content = new ByteArrayContent(MediaHelp.Jpeg()) };
        request.Headers.Add("X-Variant", "progressive");
        // A progressive upload whose body is not a form with batch fields is refused as a bad
        // request.
        Assert.Equal(400, (await p.Remote.SendAsync(request).Json()).Status);

        // Batch ids that no upload holds any more make room: 4096 refused parts do not lock out a new batch.
        for (var i = 0; i < 4096; i++)
        {
            // Each request has a new batch id and no file part, so every one is refused; b3 must
            // still be accepted afterwards.
            using var empty = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image")
            {
                Content = new MultipartFormDataContent { { new StringContent($"n{i}"), "batchId" }, { new StringContent("0"), "index" }, { new StringContent("1"), "total" } }
            };
            empty.Headers.Add("X-Variant", "progressive");
            (await p.Remote.SendAsync(empty)).Dispose();
        }
        Assert.Equal(200, (await Part("b3", 0, 1, 6)).Status);
    }

    [Fact] // Upload limits: type sniffing, HEIC, empty files, previews; refused uploads leave nothing stored.
    public async Task RefusedUploadsExplainWhyAndStoreNothing()
    {
        var p = await app.PairAsync();
        // Returns the status with the body's message field, which the assertions compare word for
        // word.
        async Task<(int, string?)> Refused(HttpContent content)
        {
            var (status, body) = await p.Remote.PostAsync("/api/upload/image", content).Json();
            return (status, body.Str("message"));
        }

        Assert.Equal((400, "Unsupported media. Use JPEG, PNG, GIF, WebP, MP4, MOV, or WebM."),
            await Refused(MediaHelp.Form("not really a photo"u8.ToArray(), "photo.jpg")));
        byte[] heic = [0, 0, 0, 24, .. "ftypheic"u8, 0, 0, 0, 0, .. "mif1heic"u8];
        // A HEIC header is refused with advice, even under a .jpg name.
        Assert.Equal((400, "This photo needs conversion. Export it as JPEG from Photos before uploading."),
            await Refused(MediaHelp.Form(heic, "IMG_0001.jpg")));
        Assert.Equal((400, "Empty media file."), await Refused(MediaHelp.Form([], "empty.jpg")));
        byte[] brokenVideo = [0, 0, 0, 24, .. "ftypisom"u8, .. new byte[200]];
        // A video header with no usable content is refused; only the status is checked.
        Assert.Equal(400, (await Refused(MediaHelp.Form(brokenVideo, "clip.mp4"))).Item1);
        Assert.Equal((413, "Photo preview exceeds 2 MB"),
            await Refused(MediaHelp.Form(MediaHelp.Jpeg()).With("thumbnail", MediaHelp.Jpeg(2 * 1024 * 1024 + 1), "t.jpg")));
        Assert.Equal((400, "Photo previews must be JPEG, PNG, or WebP."),
            await Refused(MediaHelp.Form(MediaHelp.Jpeg()).With("thumbnail", "GIF89a-preview"u8.ToArray(), "t.gif")));

        var (_, capacity) = await p.Remote.GetAsync("/api/media/capacity").Json();
        // None of the refused uploads used any of this Remote's bytes, and the screen stayed idle.
        Assert.Equal(Gigabyte, capacity.At("data.availableBytes").GetInt64());
        Assert.Equal("idle", (await p.State()).Str("mode"));
    }

    [Fact] // Upload limits: at most four uploads are prepared at once; the fifth is refused, not queued.
    public async Task FifthConcurrentUploadIsRefusedUntilASlotFrees()
    {
        var p = await app.PairAsync();
        var release = new TaskCompletionSource();
        // The redirect-following client buffers request bodies, so this one streams them.
        var streaming = app.CreateClient(new() { AllowAutoRedirect = false });
        streaming.DefaultRequestHeaders.Add("X-LansaZa-Token", p.Token);
        // Each request sends 8 bytes and then waits on release, so the four together fill every
        // preparation slot.
        var held = Enumerable.Range(0, 4).Select(i =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image") { Content = new HeldContent(MediaHelp.Jpeg(), release.Task) };
            request.Headers.Add("X-Filename", $"held{i}.jpg");
            return streaming.SendAsync(request).Json();
        }).ToArray();

        // Status starts at 0, so the loop runs at least once.
        var refused = default((int Status, JsonElement Json));
        // The finally lets the held bodies finish even if polling throws, so the four sends always
        // end. Polling, up to 200 times 20 ms, covers the time it takes the held uploads to reach
        // the server.
        try
        {
            for (var attempt = 0; attempt < 200 && refused.Status != 429; attempt++)
            {
                refused = await p.Remote.UploadRaw(MediaHelp.Jpeg(), "fifth.jpg").Json();
                if (refused.Status != 429) await Task.Delay(20);
            }
        }
        finally { release.SetResult(); }
        Assert.Equal(429, refused.Status);
        Assert.Equal("This screen is preparing four uploads. Try again after the current transfers finish.", refused.Json.Str("message"));
        // The held uploads were refused nothing; they all finish once released.
        Assert.All(await Task.WhenAll(held), result => Assert.Equal(200, result.Status));
        // With the slots free again, a new upload is accepted.
        Assert.Equal(200, (await p.Remote.UploadRaw(MediaHelp.Jpeg(), "later.jpg").Json()).Status);
    }

    [Fact] // Job 12: the uploader sends a better copy of its own photo.
    public async Task UploaderUpgradesPhotoQuality()
    {
        var p = await app.PairAsync();
        var id = await p.Remote.Upload(MediaHelp.Jpeg(32));
        var better = MediaHelp.Jpeg(400, 7);
        var (status, body) = await p.Remote.PostAsync($"/api/media/{id}/upgrade",
            MediaHelp.Form(better, "full.jpg", ("width", "4000"), ("height", "3000"))).Json();
        Assert.Equal(200, status);
        // The upgrade raises the version to 2 and records the width and height sent with it.
        Assert.Equal((2, 4000, 3000), (body.At("data.version").GetInt32(), body.At("data.width").GetInt32(), body.At("data.height").GetInt32()));
        Assert.Equal(2, body.At("data.state.current.imageVersion").GetInt32());
        // The stream now serves the upgraded bytes.
        Assert.Equal(better, await p.Remote.GetByteArrayAsync($"/api/stream/image/{id}"));

        var guest = await app.Guest(p);
        // Only the uploader may upgrade; a guest gets 403.
        Assert.Equal(403, (await guest.PostAsync($"/api/media/{id}/upgrade", MediaHelp.Form(better)).Json()).Status);
        Assert.Equal(404, (await p.Remote.PostAsync("/api/media/media_none/upgrade", MediaHelp.Form(better)).Json()).Status);
    }

    [Fact] // Job 13: replace your own photo by version; others may not; a replaced photo takes no upgrade.
    public async Task OwnerReplacesOwnPhotoAtTheCurrentVersion()
    {
        var p = await app.PairAsync();
        var id = await p.Remote.Upload(MediaHelp.Jpeg(), "old.jpg");
        var (_, info) = await p.Remote.GetAsync($"/api/media/{id}/replace").Json();
        Assert.True(info.At("data.ownPhoto").GetBoolean());
        // A fresh upload is version 1, and the uploader sees it as its own photo.
        Assert.Equal(1, info.At("data.version").GetInt32());

        var replacement = MediaHelp.Png(80);
        // The version field must match the photo's current version for the replacement to apply.
        var (status, body) = await p.Remote.PostAsync($"/api/media/{id}/replace", MediaHelp.Form(replacement, "new.png", ("version", "1"))).Json();
        Assert.Equal(200, status);
        // The version goes up to 2, and the name and type follow the new file, here from JPEG to
        // PNG.
        Assert.Equal((2, "new.png", "image/png"), (body.At("data.version").GetInt32(), body.Str("data.filename"), body.Str("data.contentType")));
        Assert.Equal(replacement, await p.Remote.GetByteArrayAsync($"/api/stream/image/{id}"));
        var (_, list) = await p.Remote.GetAsync("/api/gallery/list").Json();
        Assert.Equal("new.png", list.GetProperty("items")[0].Str("filename"));

        var (stale, staleBody) = await p.Remote.PostAsync($"/api/media/{id}/replace", MediaHelp.Form(MediaHelp.Png(), "x.png", ("version", "1"))).Json();
        // Version 1 is now out of date, so the same request is refused.
        Assert.Equal((409, "This photo changed. Select it again and retry."), (stale, staleBody.Str("error")));
        // A replaced photo takes no upgrade.
        Assert.Equal(409, (await p.Remote.PostAsync($"/api/media/{id}/upgrade", MediaHelp.Form(MediaHelp.Jpeg())).Json()).Status);

        var guest = await app.Guest(p);
        Assert.False((await guest.GetAsync($"/api/media/{id}/replace").Json()).Json.At("data.ownPhoto").GetBoolean());
        // The guest does not own the photo, so its replace gets 403 even with the current version.
        Assert.Equal(403, (await guest.PostAsync($"/api/media/{id}/replace", MediaHelp.Form(MediaHelp.Png(), "g.png", ("version", "2"))).Json()).Status);
    }

    [Fact] // Job 14: metadata, the stored bytes and the preview.
    public async Task MediaMetadataAndStreamsServeWhatWasUploaded()
    {
        var p = await app.PairAsync();
        var photo = MediaHelp.Jpeg(120, 5);
        var preview = MediaHelp.Png(40);
        var (_, upload) = await p.Remote.PostAsync("/api/upload/image",
            MediaHelp.Form(photo, "shot.jpg", ("width", "1200"), ("height", "800")).With("thumbnail", preview, "t.png")).Json();
        var id = upload.Str("data.streamId");

        var (status, meta) = await p.Remote.GetAsync($"/api/media/{id}").Json();
        Assert.Equal(200, status);
        // The length is the stored byte count (120), and the width and height are the values sent
        // with the upload.
        Assert.Equal(("shot.jpg", "image/jpeg", 120L, 1200, 800, 1),
            (meta.Str("data.filename"), meta.Str("data.contentType"), meta.At("data.length").GetInt64(),
             meta.At("data.width").GetInt32(), meta.At("data.height").GetInt32(), meta.At("data.version").GetInt32()));

        using var full = await p.Display.GetAsync($"/api/stream/image/{id}");
        Assert.Equal("image/jpeg", full.Content.Headers.ContentType?.MediaType);
        Assert.Equal(photo, await full.Content.ReadAsByteArrayAsync());
        // thumbnail=true serves the preview with its own type instead of the photo.
        using var thumb = await p.Display.GetAsync($"/api/stream/image/{id}?thumbnail=true");
        Assert.Equal("image/png", thumb.Content.Headers.ContentType?.MediaType);
        Assert.Equal(preview, await thumb.Content.ReadAsByteArrayAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await p.Remote.GetAsync("/api/media/media_unknown")).StatusCode);
    }

    [Fact] // Range on streams, and streams stay on the Display's network.
    public async Task StreamHonoursRangesAndStaysOnTheDisplayNetwork()
    {
        var p = await app.PairAsync();
        var photo = MediaHelp.Jpeg(100, 9);
        var id = await p.Remote.Upload(photo);

        var partial = new HttpRequestMessage(HttpMethod.Get, $"/api/stream/image/{id}");
        // The range 10–19 is inclusive, so ten bytes come back: photo[10..20] in C#'s
        // end-exclusive slice.
        partial.Headers.Range = new RangeHeaderValue(10, 19);
        using var slice = await p.Display.SendAsync(partial);
        Assert.Equal(HttpStatusCode.PartialContent, slice.StatusCode);
        Assert.Equal("bytes 10-19/100", slice.Content.Headers.ContentRange?.ToString());
        Assert.Equal(photo[10..20], await slice.Content.ReadAsByteArrayAsync());

        var beyond = new HttpRequestMessage(HttpMethod.Get, $"/api/stream/image/{id}");
        // A range starting at 100 on a 100-byte file is past the end, so the server answers 416
        // and reports the total length.
        beyond.Headers.Range = new RangeHeaderValue(100, null);
        using var unsatisfiable = await p.Display.SendAsync(beyond);
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, unsatisfiable.StatusCode);
        Assert.Equal("bytes */100", unsatisfiable.Content.Headers.ContentRange?.ToString());

        // This client comes from outside the Display's network and is refused on both the stream
        // and the metadata.
        var outsider = app.Client("203.0.113.7");
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync($"/api/stream/image/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await outsider.GetAsync($"/api/media/{id}")).StatusCode);
    }

    [Fact] // Job 15: how many photos and bytes this Remote may still send.
    public async Task CapacityCountsThisRemotesSlideshowPhotosAndStoredBytes()
    {
        var p = await app.PairAsync();
        var (status, empty) = await p.Remote.GetAsync("/api/media/capacity").Json();
        Assert.Equal(200, status);
        // A fresh Remote has 20 of 20 slideshow photos left and the full byte allowance.
        Assert.Equal((20, 20, Gigabyte), (empty.At("data.remaining").GetInt32(), empty.At("data.limit").GetInt32(), empty.At("data.availableBytes").GetInt64()));

        var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image")
        {
            Content = MediaHelp.Form(MediaHelp.Jpeg(1000), "one.jpg", ("batchId", "cap"), ("index", "0"), ("total", "1"))
        };
        request.Headers.Add("X-Variant", "progressive");
        Assert.Equal(200, (await p.Remote.SendAsync(request).Json()).Status);
        await app.Guest(p);
        var (_, used) = await p.Remote.GetAsync("/api/media/capacity").Json();
        // After a guest joins, this Remote's limit is 15. Its one slideshow photo leaves 14, and
        // its 1000 stored bytes come off the allowance.
        Assert.Equal((14, 15, Gigabyte - 1000), (used.At("data.remaining").GetInt32(), used.At("data.limit").GetInt32(), used.At("data.availableBytes").GetInt64()));
        // Without a token, capacity is not available.
        Assert.Equal(401, (await app.Client().GetAsync("/api/media/capacity").Json()).Status);
    }

    [Fact] // Job 16: upload history list, select and thumbnail.
    public async Task GalleryListsUploadsAndSelectsOneForTheScreen()
    {
        var p = await app.PairAsync();
        var first = MediaHelp.Jpeg(50, 2);
        var firstId = await p.Remote.Upload(first, "first.jpg");
        await p.Remote.Upload(MediaHelp.Jpeg(60, 3), "second.jpg");

        var (status, list) = await p.Remote.GetAsync("/api/gallery/list").Json();
        Assert.Equal(200, status);
        var entries = list.GetProperty("items").EnumerateArray().ToArray();
        Assert.Equal(["second.jpg", "first.jpg"], entries.Select(e => e.Str("filename")));
        Assert.Equal(firstId, entries[1].Str("streamId"));

        // Selection uses the gallery entry's id, not its stream id.
        var (selected, _) = await p.Remote.PostAsJsonAsync("/api/gallery/select", new { galleryId = entries[1].Str("id") }).Json();
        Assert.Equal(200, selected);
        var state = await p.State();
        Assert.Equal((firstId, "media"), (state.Str("current.imageStreamId"), state.Str("mode")));
        // Selecting one photo shows it alone, so the gallery is no longer set.
        Assert.Equal(JsonValueKind.Null, state.GetProperty("gallery").ValueKind);

        // thumbUrl is absolute, so only its path and query are sent to the test server. An upload
        // without a preview is served as its own bytes.
        Assert.Equal(first, await p.Remote.GetByteArrayAsync(new Uri(entries[1].Str("thumbUrl")!).PathAndQuery));
        Assert.Equal(404, (await p.Remote.PostAsJsonAsync("/api/gallery/select", new { galleryId = "g_missing" }).Json()).Status);
        // An entry whose photo the screen has since cleared is not found, and the screen stays as it is.
        await p.Remote.PostAsJsonAsync("/api/command", new { type = "image.clear" });
        Assert.Equal(404, (await p.Remote.PostAsJsonAsync("/api/gallery/select", new { galleryId = entries[1].Str("id") }).Json()).Status);
        Assert.Equal("idle", (await p.State()).Str("mode"));
    }

    /// <summary>A request body that sends its first bytes, then waits before finishing.</summary>
    private sealed class HeldContent(byte[] bytes, Task release) : HttpContent
    {
        /// <summary>
        /// The first 8 bytes are sent and flushed, so the server sees the upload begin and holds a
        /// slot while the rest waits. The bytes must be longer than 8.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await stream.WriteAsync(bytes.AsMemory(0, 8));
            await stream.FlushAsync();
            await release;
            await stream.WriteAsync(bytes.AsMemory(8));
        }

        /// <summary>
        /// Reporting no length means the body is sent chunked, which lets it stay open until
        /// release.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}

/// <summary>
/// The videos come from ffmpeg, so these tests need it installed.
/// </summary>
public sealed class MediaVideoTests(MediaFixture fixture) : IClassFixture<MediaFixture>
{
    private readonly TestApp app = fixture.App;

    [Fact] // Job 11: videos the Display cannot play are re-encoded to MP4/H.264 with a poster.
    public async Task VideoIsMadeDisplayCompatibleWithAPoster()
    {
        var p = await app.PairAsync();
        // WebM with VP8 is uploaded under a .webm name.
        var (status, body) = await p.Remote.PostAsync("/api/upload/image", MediaHelp.Form(MediaHelp.Ffmpeg("clip.webm", "-c:v", "libvpx"), "clip.webm")).Json();
        Assert.Equal(200, status);
        // The reply gives the converted type and name, and the source's 64x48 dimensions.
        Assert.Equal(("video/mp4", "clip.mp4", 64, 48),
            (body.Str("data.contentType"), body.Str("data.filename"), body.At("data.width").GetInt32(), body.At("data.height").GetInt32()));
        var id = body.Str("data.streamId");
        var video = await p.Display.GetByteArrayAsync($"/api/stream/image/{id}");
        // Bytes 4 to 8 of an MP4-family file read "ftyp".
        Assert.Equal("ftyp"u8.ToArray(), video[4..8]);
        var poster = (await p.Remote.GetAsync($"/api/media/{id}").Json()).Json.Str("data.posterStreamId");
        using var still = await p.Display.GetAsync($"/api/stream/image/{poster}");
        Assert.Equal("image/jpeg", still.Content.Headers.ContentType?.MediaType);
        // The poster is served as a JPEG, and its bytes start with the JPEG signature.
        Assert.Equal([0xFF, 0xD8, 0xFF], (await still.Content.ReadAsByteArrayAsync())[..3]);

        // An H.264 MP4 the Display can already play is kept byte for byte, still with a poster.
        var playable = MediaHelp.Ffmpeg("ok.mp4", "-c:v", "libx264", "-pix_fmt", "yuv420p");
        var (keptStatus, kept) = await p.Remote.PostAsync("/api/upload/image", MediaHelp.Form(playable, "ok.mp4")).Json();
        Assert.Equal(200, keptStatus);
        var keptId = kept.Str("data.streamId");
        // The stored video is identical to what was sent.
        Assert.Equal(playable, await p.Display.GetByteArrayAsync($"/api/stream/image/{keptId}"));
        Assert.NotNull((await p.Remote.GetAsync($"/api/media/{keptId}").Json()).Json.Str("data.posterStreamId"));
    }
}

/// <summary>
/// The app runs with private photos on, which changes how uploads are handled.
/// </summary>
public sealed class MediaPrivateFixture : IDisposable
{
    internal TestApp App { get; } = MediaHelp.NewApp(("LANSAZA_PRIVATE_PHOTOS", "true"));
    public void Dispose() => App.Dispose();
}

public sealed class MediaPrivatePhotoTests(MediaPrivateFixture fixture) : IClassFixture<MediaPrivateFixture>
{
    private readonly TestApp app = fixture.App;

    /// <summary>
    /// Sixteen random bytes make 24 base64 characters; dropping the "==" padding leaves 22 URL-safe
    /// characters.
    /// </summary>
    private static string Channel() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Every body on these routes is sent as application/octet-stream.
    /// </summary>
    private static ByteArrayContent Packet(byte[] bytes)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new("application/octet-stream");
        return content;
    }

    /// <summary>A packet whose bytes follow its headers only once release completes.</summary>
    private sealed class LatePacket : HttpContent
    {
        private readonly byte[] bytes;
        private readonly Task release;
        /// <summary>
        /// The content type is set here because the class builds its own body rather than using
        /// ByteArrayContent.
        /// </summary>
        public LatePacket(byte[] bytes, Task release) { (this.bytes, this.release) = (bytes, release); Headers.ContentType = new("application/octet-stream"); }
        /// <summary>
        /// Nothing is written until release completes, so the request headers reach the server long
        /// before the body.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await release;
            await stream.WriteAsync(bytes);
        }
        /// <summary>
        /// Reporting the real length sends a Content-Length header up front instead of a chunked
        /// body.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = bytes.Length;
            return true;
        }
    }

    /// <summary>Sends until the Display's receive poll is listening (425 means it is not there yet).</summary>
    private static async Task<Task<HttpResponseMessage>> SendWhileListening(HttpClient sender, string channel, byte[] packet, Task listening)
    {
        // A 425 means the receive poll has not reached the server yet, so the send is retried
        // after 20 ms.
        while (true)
        {
            var send = sender.PostAsync($"/api/private-photos/{channel}/send", Packet(packet));
            // If the receive finishes first, the send is returned still pending. Any answer other
            // than 425 is returned as it is.
            if (await Task.WhenAny(send, listening) == listening || (await send).StatusCode != (HttpStatusCode)425) return send;
            await Task.Delay(20);
        }
    }

    [Fact] // Job 17: the Remote sends one encrypted packet, the Display receives it and confirms.
    public async Task RemoteSendsPacketAndDisplayConfirmsReceipt()
    {
        var p = await app.PairAsync();
        var channel = Channel();
        // Only the paired Display opens the channel, and opening has no body in reply.
        Assert.Equal(HttpStatusCode.NoContent, (await p.Display.PostAsync($"/api/private-photos/{channel}/open", null)).StatusCode);
        // The receive is a long poll that stays open until a packet arrives.
        var receive = p.Display.GetAsync($"/api/private-photos/{channel}/receive");
        var packet = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        var send = await SendWhileListening(p.Remote, channel, packet, receive);

        using var received = await receive;
        Assert.Equal(HttpStatusCode.OK, received.StatusCode);
        Assert.Equal(packet, await received.Content.ReadAsByteArrayAsync());
        // The delivery id from this header ties the receipt to this packet.
        var delivery = received.Headers.GetValues("X-LansaZa-Delivery").Single();
        var receipt = Enumerable.Repeat((byte)9, 32).ToArray();
        Assert.Equal(HttpStatusCode.NoContent,
            (await p.Display.PostAsync($"/api/private-photos/{channel}/receipt?delivery={delivery}&showing=true", Packet(receipt))).StatusCode);
        using var sent = await send;
        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        // The send completes only after the receipt, and its reply body is the receipt.
        Assert.Equal(receipt, await sent.Content.ReadAsByteArrayAsync());

        Assert.Equal(HttpStatusCode.NoContent, (await p.Display.GetAsync($"/api/private-photos/{channel}/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await p.Display.PostAsync($"/api/private-photos/{channel}/close", null)).StatusCode);
        // After closing, the channel's status is a conflict rather than no content.
        Assert.Equal(HttpStatusCode.Conflict, (await p.Display.GetAsync($"/api/private-photos/{channel}/status")).StatusCode);

        // A sender that reserves mid-poll may upload for longer than the poll's 24 seconds (the
        // redirect-following client would buffer the body whole, so this one streams it).
        var slow = Channel();
        await p.Display.PostAsync($"/api/private-photos/{slow}/open", null);
        var slowReceive = p.Display.GetAsync($"/api/private-photos/{slow}/receive");
        // The wait lets the receive poll start before the sender reserves the channel partway
        // through it.
        await Task.Delay(1000);
        var streaming = app.CreateClient(new() { AllowAutoRedirect = false });
        streaming.DefaultRequestHeaders.Add("X-LansaZa-Token", p.Token);
        // The body follows the headers only after 25 seconds, longer than the poll.
        var slowSend = streaming.PostAsync($"/api/private-photos/{slow}/send", new LatePacket(packet, Task.Delay(TimeSpan.FromSeconds(25))));
        using var late = await slowReceive;
        // The receive still gets the whole packet after the wait.
        Assert.Equal(packet, await late.Content.ReadAsByteArrayAsync());
        await p.Display.PostAsync($"/api/private-photos/{slow}/close", null);
        (await slowSend).Dispose();
    }

    [Fact] // Private-photo channel rules: who may open, send, confirm and clear; legacy uploads are off.
    public async Task OnlyThePairedDisplayAndFirstSenderUseAChannel()
    {
        var p = await app.PairAsync();
        var guest = await app.Guest(p);
        var (legacy, body) = await p.Remote.UploadRaw(MediaHelp.Jpeg(), "a.jpg").Json();
        // With private photos on, an ordinary upload is refused with advice.
        Assert.Equal((409, "This server uses Private photos. Open a private photo code on the Display."), (legacy, body.Str("error")));
        // The replace route is not found in this mode.
        Assert.Equal(HttpStatusCode.NotFound, (await p.Remote.GetAsync("/api/media/media_x/replace")).StatusCode);

        var lone = app.Client();
        lone.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", "display-lone-" + Guid.NewGuid().ToString("N")[..6]);
        // This Display gets its own secret but has never paired, so it cannot open a channel.
        lone.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", (await lone.GetFromJsonAsync<JsonElement>("/api/display/secret")).Str("secret"));
        var channel = Channel();
        Assert.Equal(401, (await lone.PostAsync($"/api/private-photos/{channel}/open", null).Json()).Status);
        // A channel id of the wrong shape gets 400.
        Assert.Equal(400, (await p.Display.PostAsync("/api/private-photos/too-short/open", null).Json()).Status);

        var packet = new byte[40];
        // A send before the channel is opened gets a conflict.
        Assert.Equal(409, (await p.Remote.PostAsync($"/api/private-photos/{channel}/send", Packet(packet)).Json()).Status); // not opened
        await p.Display.PostAsync($"/api/private-photos/{channel}/open", null);
        // The channel is open, but no receive poll is listening, so the send gets 425.
        Assert.Equal(425, (await p.Remote.PostAsync($"/api/private-photos/{channel}/send", Packet(packet)).Json()).Status); // nobody listening
        // A receipt for a delivery that never happened is refused.
        Assert.Equal(409, (await p.Display.PostAsync($"/api/private-photos/{channel}/receipt?delivery={Guid.NewGuid():N}&showing=false", Packet(packet)).Json()).Status);

        // The owner's malformed packet still makes it the channel's sender; the guest is then refused.
        var receive = p.Display.GetAsync($"/api/private-photos/{channel}/receive");
        // The outer await returns the send task, and the inner one returns its response; the
        // 10-byte packet is refused.
        using (var bad = await await SendWhileListening(p.Remote, channel, new byte[10], receive))
            Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // The receive ends with no content, since no packet was delivered.
        Assert.Equal(HttpStatusCode.NoContent, (await receive).StatusCode);
        // The channel belongs to the owner now, so the guest's send is a conflict.
        Assert.Equal(409, (await guest.PostAsync($"/api/private-photos/{channel}/send", Packet(packet)).Json()).Status);

        // Only the owner Remote may clear private photos.
        Assert.Equal(403, (await guest.PostAsync("/api/private-photos/clear", null).Json()).Status);
        Assert.Equal(HttpStatusCode.NoContent, (await p.Remote.PostAsync("/api/private-photos/clear", null)).StatusCode);
        // Clearing also removes open channels.
        Assert.Equal(HttpStatusCode.Conflict, (await p.Display.GetAsync($"/api/private-photos/{channel}/status")).StatusCode);
    }
}
