/*
 * Integration tests that drive the music API through HTTP clients for a paired remote, its Display
 * and sometimes an invited guest, then check the JSON replies and status codes. Each test pairs
 * afresh through the shared test app, uploads or opens something with the remote, and reads it
 * back from the Display's state, stream leases or live cast listener. The helpers below wrap the
 * common request shapes and unwrap the data field of each reply. HeldContent and Streaming let a
 * test hold a request body half-sent, so the server sees an upload or cast still in progress.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using static LansaZa.Api.Tests.Http;

namespace LansaZa.Api.Tests;

/// <summary>Music: file upload, control, leased streaming, live phone audio and embedded provider music.</summary>
public sealed class MusicTests : IClassFixture<TestAppFixture>
{
    /// <summary>
    /// One app instance is shared by every test in this class through the xUnit class fixture, so
    /// each test pairs its own remote and Display rather than relying on earlier state.
    /// </summary>
    private readonly TestApp app;
    public MusicTests(TestAppFixture fixture) => app = fixture.App;

    [Fact]
    public async Task MusicUploadPublishesThePlayingTrack()
    {
        var paired = await app.PairAsync();
        // The upload is a multipart form whose single part is named file; the reply carries the
        // new track under data.track.
        var (status, body) = await Read(await paired.Remote.PostAsync("/api/music/upload", Form(Audio("ID3"), "song.mp3")));
        Assert.Equal(HttpStatusCode.OK, status);
        var track = body.GetProperty("data").GetProperty("track");
        Assert.Equal("song.mp3", track.GetProperty("filename").GetString());
        Assert.Equal("audio/mpeg", track.GetProperty("contentType").GetString());
        // Reading the Display's view checks that the upload was published to state, not just
        // acknowledged to the uploader.
        var music = await DisplayMusic(paired);
        Assert.True(music.GetProperty("playing").GetBoolean());
        Assert.Equal(track.GetProperty("id").GetString(), music.GetProperty("track").GetProperty("id").GetString());
    }

    [Fact]
    public async Task MusicControlPausesSeeksSetsVolumeAndStops()
    {
        var paired = await app.PairAsync();
        await UploadAsync(paired, Audio("ID3"));
        var paused = await Control(paired, new { action = "pause" });
        Assert.False(paused.GetProperty("playing").GetBoolean());
        var seeked = await Control(paired, new { action = "seek", positionSeconds = 12.5 });
        Assert.Equal(12.5, seeked.GetProperty("positionSeconds").GetDouble());
        // Each seek bumps seekRevision by exactly one, so a Display can tell a repeated seek to
        // the same position from no seek at all.
        Assert.Equal(paused.GetProperty("seekRevision").GetInt64() + 1, seeked.GetProperty("seekRevision").GetInt64());
        Assert.Equal(0.25, (await Control(paired, new { action = "volume", volume = 0.25 })).GetProperty("volume").GetDouble());
        var stopped = await Control(paired, new { action = "stop" });
        // Stop clears the track but keeps the volume set just before, here 0.25.
        Assert.Equal(JsonValueKind.Null, stopped.GetProperty("track").ValueKind);
        Assert.Equal(0.25, stopped.GetProperty("volume").GetDouble());
        // With the track gone, play has nothing to play.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Remote, "/api/music/control", new { action = "play" })).Status);
    }

    [Fact]
    public async Task MusicDisplayLeasesAndStreamsTheTrack()
    {
        var paired = await app.PairAsync();
        var bytes = Audio("ID3", 5000);
        // Streaming needs a lease: the Display first asks for a source URL for the track id, then
        // fetches that URL.
        var url = await LeaseAsync(paired.Display, await UploadAsync(paired, bytes));
        var response = await paired.Display.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("audio/mpeg", response.Content.Headers.ContentType?.MediaType);
        // The 5000 filler bytes must come back byte for byte, so nothing is trimmed or re-encoded
        // on the way.
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task MusicCastRelaysPhoneAudioToTheDisplayUntilStopped()
    {
        var paired = await app.PairAsync();
        var (status, start) = await Post(paired.Remote, "/api/music/cast/start");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("pcm-s16le", start.GetProperty("data").GetProperty("format").GetString());
        var id = start.GetProperty("data").GetProperty("id").GetString()!;
        // Listen returns as soon as headers arrive, because the audio body stays open for as long
        // as the cast runs.
        using var listen = await Listen(paired, id);
        Assert.Equal(HttpStatusCode.OK, listen.StatusCode);
        var frame = Pcm();
        var gate = new TaskCompletionSource();
        // The upload sends one PCM frame and then waits on the gate with an empty tail, so the
        // phone's request stays open like a live microphone feed.
        var upload = Streaming(paired).PostAsync($"/api/music/cast/{id}/upload", new HeldContent(frame, gate.Task, [], "application/octet-stream"));
        try
        {
            var audio = await listen.Content.ReadAsStreamAsync();
            var received = new byte[frame.Length];
            // The token fails the read after ten seconds if the relayed frame never reaches the
            // Display.
            await audio.ReadExactlyAsync(received, Soon());
            Assert.Equal(frame, received);
            // Status may still read something other than streaming when the frame lands, so the
            // test long-polls until it changes.
            var live = (await MusicWhen(paired, music => music.GetProperty("live").GetProperty("status").GetString() == "streaming")).GetProperty("live");
            Assert.True(live.GetProperty("hasSignal").GetBoolean());
            Assert.True(live.GetProperty("receiverConnected").GetBoolean());

            var (stopStatus, stopped) = await Post(paired.Remote, $"/api/music/cast/{id}/stop");
            Assert.Equal(HttpStatusCode.OK, stopStatus);
            Assert.Equal(JsonValueKind.Null, stopped.GetProperty("data").GetProperty("live").ValueKind);
            // Stopping ends both the phone's upload and the Display's stream.
            Assert.Equal(HttpStatusCode.Conflict, (await upload.WaitAsync(Soon())).StatusCode);
            // A read of zero bytes means the Display's audio stream was closed by the server.
            Assert.Equal(0, await audio.ReadAsync(new byte[1], Soon()));
        }
        finally { gate.TrySetResult(); }
    }

    [Fact]
    public async Task MusicProviderLinkOpensOnTheDisplayAndFollowsItsStatus()
    {
        var paired = await app.PairAsync();
        await UploadAsync(paired, Audio("ID3"));
        // The link carries a query string; the stored URL at the next check has it removed.
        var (status, opened) = await Command(paired, "music.provider.open", new { url = "https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC?si=abc", title = "A song" });
        Assert.Equal(HttpStatusCode.OK, status);
        var music = opened.GetProperty("data").GetProperty("state").GetProperty("music");
        // Opening replaces the local track.
        Assert.Equal(JsonValueKind.Null, music.GetProperty("track").ValueKind);
        var embedded = music.GetProperty("embedded");
        Assert.Equal("spotify", embedded.GetProperty("provider").GetString());
        Assert.Equal("track", embedded.GetProperty("kind").GetString());
        Assert.Equal("https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC", embedded.GetProperty("url").GetString());
        Assert.Equal("A song", embedded.GetProperty("title").GetString());
        // A freshly opened provider item starts as loading until the Display reports otherwise.
        Assert.Equal("loading", embedded.GetProperty("status").GetString());
        var id = embedded.GetProperty("id").GetString();

        // Status reports come from the Display and are keyed by the embedded item's id, which lets
        // stale ones be told apart.
        var (reportStatus, report) = await Post(paired.Display, $"/api/music/provider/{id}/status", new { status = "playing" });
        Assert.Equal(HttpStatusCode.OK, reportStatus);
        Assert.True(report.GetProperty("data").GetProperty("playing").GetBoolean());
        Assert.Equal("playing", report.GetProperty("data").GetProperty("embedded").GetProperty("status").GetString());

        var paused = (await Command(paired, "music.provider.pause")).Body.GetProperty("data").GetProperty("state").GetProperty("music").GetProperty("embedded");
        Assert.Equal("pause", paused.GetProperty("intent").GetString());
        // The test expects commandRevision 2 after the open and one pause command.
        Assert.Equal(2, paused.GetProperty("commandRevision").GetInt64());
        var (stopStatus, stopped) = await Command(paired, "music.provider.stop");
        Assert.Equal(HttpStatusCode.OK, stopStatus);
        Assert.Equal(JsonValueKind.Null, stopped.GetProperty("data").GetProperty("state").GetProperty("music").GetProperty("embedded").ValueKind);
    }

    [Fact]
    public async Task MusicTypeComesFromTheFileHeaderAndNonAudioIsRefused()
    {
        var paired = await app.PairAsync();
        // Every file is named .mp3: the served type must follow the bytes.
        foreach (var (header, type) in new[] { ("ID3", "audio/mpeg"), ("RIFF\0\0\0\0WAVE", "audio/wav"), ("OggS", "audio/ogg") })
        {
            // All three uploads are named song.mp3, yet each is served with the type of its first
            // bytes.
            var response = await paired.Display.GetAsync(await LeaseAsync(paired.Display, await UploadAsync(paired, Audio(header), "song.mp3")));
            Assert.Equal(type, response.Content.Headers.ContentType?.MediaType);
        }
        var (status, refused) = await Read(await paired.Remote.PostAsync("/api/music/upload", Form(Encoding.UTF8.GetBytes("<html>not a song at all</html>"), "song.mp3")));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("Unsupported audio", refused.GetProperty("error").GetString());
        // The refused HTML upload left the last accepted track, the Ogg one from the loop, in
        // place.
        Assert.Equal("audio/ogg", (await DisplayMusic(paired)).GetProperty("track").GetProperty("contentType").GetString());
    }

    [Fact]
    public async Task MusicUploadAllowsTwoInFlightAndRefusesOversizeRequests()
    {
        var paired = await app.PairAsync();
        var gates = new[] { new TaskCompletionSource(), new TaskCompletionSource() };
        var held = new List<Task<HttpResponseMessage>>();
        foreach (var gate in gates)
        {
            // At 300,000 bytes the form is big enough to split into a 262,144-byte head and a held
            // tail.
            var form = Form(Audio("ID3", 300_000), "long.mp3");
            var raw = await form.ReadAsByteArrayAsync();
            // 256 KB is past the request pipe's 64 KB back-pressure, so once the head is written the
            // server is reading the form and holds its upload slot.
            var content = new HeldContent(raw[..262_144], gate.Task, raw[262_144..], form.Headers.ContentType!.ToString());
            held.Add(Streaming(paired).PostAsync("/api/music/upload", content));
            // Waiting for the head before starting the next upload makes sure the first slot is
            // taken when the second is sent.
            await content.HeadSent.WaitAsync(Soon());
        }
        try
        {
            // With both slots held, a third upload is turned away with 429 at once.
            Assert.Equal((HttpStatusCode)429, (await paired.Remote.PostAsync("/api/music/upload", Form(Audio("ID3"), "third.mp3"))).StatusCode);
            // One at a time: an upload finishing after a newer one is refused on purpose.
            for (var i = 0; i < gates.Length; i++)
            {
                // Gates open in start order, so each upload finishes before any newer one does and
                // both succeed.
                gates[i].SetResult();
                Assert.Equal(HttpStatusCode.OK, (await held[i].WaitAsync(Soon())).StatusCode);
            }
        }
        finally { foreach (var gate in gates) gate.TrySetResult(); }

        var oversize = new ByteArrayContent(Audio("ID3"));
        oversize.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=x");
        // The declared length of 70 MiB is far more than the 64 bytes sent; the server refuses it
        // from the header alone with 413.
        oversize.Headers.ContentLength = 70L * 1024 * 1024;
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await paired.Remote.PostAsync("/api/music/upload", oversize)).StatusCode);
        // Every slot taken above was given back.
        await UploadAsync(paired, Audio("ID3"));
    }

    [Fact]
    public async Task MusicStreamNeedsACurrentLease()
    {
        var paired = await app.PairAsync();
        var id = await UploadAsync(paired, Audio("ID3"));
        var guest = await JoinGuestAsync(paired);
        var displayUrl = await LeaseAsync(paired.Display, id);
        var guestUrl = await LeaseAsync(guest, id);
        // A stream URL without a lease is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await paired.Display.GetAsync($"/api/music/stream/{id}")).StatusCode);
        // A made-up lease that was never issued is refused the same way.
        Assert.Equal(HttpStatusCode.Unauthorized, (await paired.Display.GetAsync($"/api/music/stream/{id}?lease={new string('a', 48)}")).StatusCode);

        // A lease ends with the credential it was issued to.
        Assert.Equal(HttpStatusCode.OK, (await Post(guest, "/api/remotes/leave")).Status);
        // After the guest leaves, its lease no longer plays, while the Display's lease for the
        // same track still does.
        Assert.Equal(HttpStatusCode.Unauthorized, (await paired.Display.GetAsync(guestUrl)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await paired.Display.GetAsync(displayUrl)).StatusCode);

        // A new track ends every lease for the one it replaced.
        var next = await UploadAsync(paired, Audio("OggS"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await paired.Display.GetAsync(displayUrl)).StatusCode);
        // A replaced track can no longer be leased at all, which gives 404 rather than 401.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(paired.Display, $"/api/music/source/{id}")).Status);
        Assert.Equal(HttpStatusCode.OK, (await paired.Display.GetAsync(await LeaseAsync(paired.Display, next))).StatusCode);
    }

    [Fact]
    public async Task MusicStreamServesRangesAndRefusesOnesPastTheEnd()
    {
        var paired = await app.PairAsync();
        var bytes = Audio("ID3", 1000);
        var url = await LeaseAsync(paired.Display, await UploadAsync(paired, bytes));
        // The range 100-199 is inclusive, so it yields 100 bytes, matching the exclusive slice
        // 100..200.
        var part = await paired.Display.SendAsync(new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(100, 199) } });
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 100-199/1000", part.Content.Headers.ContentRange?.ToString());
        Assert.Equal(bytes[100..200], await part.Content.ReadAsByteArrayAsync());
        // On a 1000-byte file the last offset is 999, so a range starting at 1000 gets 416.
        var past = await paired.Display.SendAsync(new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(1000, null) } });
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, past.StatusCode);
    }

    [Fact]
    public async Task MusicCastTakesUploadOnlyFromItsRemoteAndOneListener()
    {
        var paired = await app.PairAsync();
        var guest = await JoinGuestAsync(paired);
        var first = await StartCastAsync(paired);
        var foreign = new ByteArrayContent(Pcm()) { Headers = { ContentType = new("application/octet-stream") } };
        // Only the remote that started the cast may feed it; a guest upload gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await guest.PostAsync($"/api/music/cast/{first}/upload", foreign)).StatusCode);

        using var listener = await Listen(paired, first);
        Assert.Equal(HttpStatusCode.OK, listener.StatusCode);
        // A cast takes one listener; a second one gets 409 and is disposed at once by the using
        // block.
        using (var second = await Listen(paired, first)) Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);

        // A new cast replaces the first: its listener ends and its id is stale.
        var next = await StartCastAsync(paired);
        // Starting a new cast ends the first listener's stream, seen as a zero-byte read.
        Assert.Equal(0, await (await listener.Content.ReadAsStreamAsync()).ReadAsync(new byte[1], Soon()));
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Remote, $"/api/music/cast/{first}/stop")).Status);
        using (var stale = await Listen(paired, first)) Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(paired.Remote, $"/api/music/cast/{next}/stop")).Status);
    }

    [Fact]
    public async Task MusicProviderRefusesOtherLinksMissingItemsStaleReportsAndUnknownStatus()
    {
        var paired = await app.PairAsync();
        // A link from a provider other than the supported one is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Command(paired, "music.provider.open", new { url = "https://www.youtube.com/watch?v=dQw4w9WgXcQ" })).Status);
        // Play with nothing opened has nothing to act on, so it is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Command(paired, "music.provider.play")).Status);

        // The provider's URI form is accepted as well as its web links.
        var old = await OpenProviderAsync(paired, "spotify:album:1DFixLWuPkv3KT3TnV35m3");
        var current = await OpenProviderAsync(paired, "https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M");
        // Opening the playlist made the album's id stale, so a report for it gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Display, $"/api/music/provider/{old}/status", new { status = "ready" })).Status);
        // An unknown status word for the current item gets 400, which shows reports are checked
        // against a fixed set.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(paired.Display, $"/api/music/provider/{current}/status", new { status = "buffering" })).Status);
    }

    // ---- helpers ----

    /// <summary>A header followed by varied filler bytes, so offsets in the served bytes show.</summary>
    private static byte[] Audio(string header, int length = 64)
    {
        var bytes = new byte[length];
        // Filler runs 0..250 and repeats, so the byte at offset n is n % 251 unless the header
        // covers it; a range from 100 thus starts with byte 100.
        for (var i = 0; i < length; i++) bytes[i] = (byte)(i % 251);
        // The header overwrites the first bytes in Latin-1, one byte per character, so a NUL
        // written in the string becomes a zero byte.
        Encoding.Latin1.GetBytes(header).CopyTo(bytes, 0);
        return bytes;
    }

    /// <summary>One 20 ms stereo PCM16 frame of a steady loud sample.</summary>
    private static byte[] Pcm() => Enumerable.Range(0, 3840).Select(i => (byte)(i % 2 == 0 ? 0xE8 : 0x03)).ToArray();

    /// <summary>
    /// The part is named file, the form field the upload endpoint reads.
    /// </summary>
    private static MultipartFormDataContent Form(byte[] bytes, string name) =>
        new() { { new ByteArrayContent(bytes), "file", name } };

    /// <summary>
    /// A fresh ten-second token per call, so each awaited step fails alone instead of hanging the
    /// test.
    /// </summary>
    private static CancellationToken Soon() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    /// <summary>
    /// The body is parsed as JSON whatever the status, so error replies can be inspected too.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> Read(HttpResponseMessage response) =>
        (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());


    /// <summary>
    /// Commands go through one endpoint as a type plus an optional payload, which is serialised as
    /// null when omitted.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> Command(Paired paired, string type, object? payload = null) =>
        Post(paired.Remote, "/api/command", new { type, payload });

    private static async Task<JsonElement> Control(Paired paired, object body)
    {
        // Control asserts success itself, so callers only see the data object of the music state.
        var (status, json) = await Post(paired.Remote, "/api/music/control", body);
        Assert.Equal(HttpStatusCode.OK, status);
        return json.GetProperty("data");
    }

    private static async Task<string> UploadAsync(Paired paired, byte[] bytes, string name = "song.mp3")
    {
        var (status, json) = await Read(await paired.Remote.PostAsync("/api/music/upload", Form(bytes, name)));
        Assert.Equal(HttpStatusCode.OK, status);
        return json.GetProperty("data").GetProperty("track").GetProperty("id").GetString()!;
    }

    private static async Task<string> LeaseAsync(HttpClient client, string trackId)
    {
        // The lease is requested with a POST and comes back as a ready-made stream URL including
        // its lease.
        var (status, json) = await Post(client, $"/api/music/source/{trackId}");
        Assert.Equal(HttpStatusCode.OK, status);
        return json.GetProperty("data").GetProperty("streamUrl").GetString()!;
    }

    private static async Task<string> StartCastAsync(Paired paired)
    {
        var (status, json) = await Post(paired.Remote, "/api/music/cast/start");
        Assert.Equal(HttpStatusCode.OK, status);
        return json.GetProperty("data").GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The Display listens with a POST, reading headers only, because the body is a stream with no
    /// end.
    /// </summary>
    private static Task<HttpResponseMessage> Listen(Paired paired, string id) =>
        paired.Display.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"/api/music/cast/{id}/listen"), HttpCompletionOption.ResponseHeadersRead, Soon());

    private static async Task<string> OpenProviderAsync(Paired paired, string url)
    {
        var (status, json) = await Command(paired, "music.provider.open", new { url });
        Assert.Equal(HttpStatusCode.OK, status);
        // The embedded item's id is what later status reports must quote.
        return json.GetProperty("data").GetProperty("state").GetProperty("music").GetProperty("embedded").GetProperty("id").GetString()!;
    }

    private static async Task<JsonElement> DisplayMusic(Paired paired) =>
        (await paired.Display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state").GetProperty("music");

    /// <summary>Long-polls the Display's state, as the Display does, until its music matches.</summary>
    private static async Task<JsonElement> MusicWhen(Paired paired, Func<JsonElement, bool> done)
    {
        var state = (await paired.Display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state");
        // Each round waits up to 500 ms for a revision newer than the last seen one; after at most
        // 20 waits the last state is returned even if done never matched.
        for (var i = 0; i < 20 && !done(state.GetProperty("music")); i++)
            state = (await paired.Display.GetFromJsonAsync<JsonElement>($"/api/state?after={state.GetProperty("revision").GetInt64()}&waitMs=500")).GetProperty("state");
        return state.GetProperty("music");
    }

    /// <summary>
    /// The owner's client without the redirect handler, which buffers a request body whole before
    /// sending it; a held body then reaches the server as it is written.
    /// </summary>
    private HttpClient Streaming(Paired paired)
    {
        // Redirects are turned off here so the client gets no redirect handler.
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        client.DefaultRequestHeaders.Add("X-Test-Ip", "192.168.1.20");
        // The paired token makes these requests act as the paired remote, so cast uploads from
        // this client are accepted as its own.
        client.DefaultRequestHeaders.Add("X-LansaZa-Token", paired.Token);
        return client;
    }

    private async Task<HttpClient> JoinGuestAsync(Paired paired)
    {
        // The owner creates the invite; its status is not checked because the join just after
        // fails if it did not work.
        var (_, invite) = await Post(paired.Remote, "/api/remotes/invite");
        var guest = app.Client();
        var (status, joined) = await Post(guest, "/api/remotes/join", new { inviteCode = invite.GetProperty("data").GetProperty("inviteCode").GetString() });
        Assert.Equal(HttpStatusCode.OK, status);
        // Adding the token to default headers makes every later call from this client act as the
        // guest.
        guest.DefaultRequestHeaders.Add("X-LansaZa-Token", joined.GetProperty("token").GetString());
        return guest;
    }

    /// <summary>A request body sent in two parts: the tail only once the gate opens.</summary>
    private sealed class HeldContent : HttpContent
    {
        /// <summary>
        /// Head is sent at once and tail only after the gate completes; both are held for the
        /// content's lifetime.
        /// </summary>
        private readonly byte[] head, tail;
        private readonly Task gate;
        /// <summary>
        /// Continuations run asynchronously so a test awaiting HeadSent does not resume inside the
        /// serialiser and stall the body write.
        /// </summary>
        private readonly TaskCompletionSource sent = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public HeldContent(byte[] head, Task gate, byte[] tail, string contentType)
        {
            (this.head, this.gate, this.tail) = (head, gate, tail);
            Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        /// <summary>
        /// Completes once the head has been flushed to the connection, not when the whole body is
        /// sent.
        /// </summary>
        public Task HeadSent => sent.Task;
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await stream.WriteAsync(head);
            // Flushing before signalling makes sure the head has left the client's buffers when
            // HeadSent completes.
            await stream.FlushAsync();
            sent.TrySetResult();
            // The body stays open here until the test releases the gate, and the request is still
            // in flight during that time.
            await gate;
            await stream.WriteAsync(tail);
        }
        /// <summary>
        /// No length is reported, so the body is sent without a Content-Length and the server
        /// cannot know its size up front.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}
