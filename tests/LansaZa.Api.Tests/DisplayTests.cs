/*
 * Integration tests for display registration, pairing, the long-poll state feed, remote commands,
 * access modes, CORS, sponsor and advert settings, and the home and download pages. Most tests
 * share one app from TestAppFixture and use fresh random display ids so they do not collide. Tests
 * that need other configuration, or a moved clock, build their own TestApp and dispose it. The
 * helpers layer on one another: RegisterAsync registers a display and reads its code through
 * StateOf, Remote and CommandAsync act as a paired remote, and every request passes through
 * Expect. Expect asserts the status and hands back the parsed body, so one failure shows the
 * server's reply.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using LansaZa.Api.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LansaZa.Api.Tests;

/// <summary>Jobs 1, 2, 5-9: displays, pairing rules, commands, access modes, settings and the home web.</summary>
public sealed class DisplayTests : IClassFixture<TestAppFixture>
{
    private readonly TestApp app;
    /// <summary>
    /// The app is shared across all tests in this class, so no test may rely on being the only
    /// display or the first command.
    /// </summary>
    public DisplayTests(TestAppFixture fixture) => app = fixture.App;

    // Job 1
    [Fact]
    public async Task DisplayRegistersAndMustPresentItsSecretAfterwards()
    {
        var display = app.Client();
        // Eight hex characters of a new GUID give an id that the shared app has not seen yet.
        var id = "display-" + Guid.NewGuid().ToString("N")[..8];
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", id);
        // The first secret request for an unknown id registers the display and hands out its
        // secret without asking for one.
        var first = await Expect(200, display.GetAsync("/api/display/secret"));
        Assert.Equal(id, first.GetProperty("displayId").GetString());
        var secret = first.GetProperty("secret").GetString()!;
        Assert.False(string.IsNullOrWhiteSpace(secret));

        // Someone else asking for the same id gets nothing; the display with its secret gets the same one.
        await Expect(401, display.GetAsync("/api/display/secret"));
        // A wrong secret is refused on the state endpoint too, not only on the secret endpoint.
        await Expect(401, Send(display, HttpMethod.Get, "/api/state", ("X-LansaZa-DisplaySecret", "sec_wrong")));
        var again = await Expect(200, Send(display, HttpMethod.Get, "/api/display/secret", ("X-LansaZa-DisplaySecret", secret)));
        Assert.Equal(secret, again.GetProperty("secret").GetString());
        // A request with no display id header at all is a bad request, not an unauthorized one.
        await Expect(400, app.Client().GetAsync("/api/display/secret"));
    }

    // Job 2
    [Fact]
    public async Task DisplayShowsItsCodeAndTheLongPollWakesOnPairing()
    {
        var (display, code) = await RegisterAsync(app);
        Assert.Matches("^[0-9]{6}$", code);
        var state = await StateOf(display);
        Assert.False(state.GetProperty("pair").GetProperty("paired").GetBoolean());

        // The long poll below waits for any revision after this one, so only a later change can
        // answer it.
        var revision = state.GetProperty("revision").GetInt64();
        var poll = Expect(200, display.GetAsync($"/api/state?after={revision}&waitMs=10000"));
        // The short pause lets the poll reach the server before checking that it is still waiting.
        await Task.Delay(150);
        Assert.False(poll.IsCompleted, "the long poll answered before anything changed");
        // Pairing by code needs no credentials. The change it makes raises the revision and wakes
        // the poll.
        await Expect(200, app.Client().PostAsJsonAsync("/api/pair", new { code }));
        var woke = (await poll).GetProperty("state");
        Assert.True(woke.GetProperty("revision").GetInt64() > revision);
        Assert.True(woke.GetProperty("pair").GetProperty("paired").GetBoolean());
        Assert.Equal("pair.set", woke.GetProperty("lastCommand").GetProperty("type").GetString());

        // A stale revision answers at once, a current one after waitMs with nothing new.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The after value still holds the old revision, which the state has already passed, so the
        // server answers at once rather than waiting the 10,000 ms.
        var stale = await Expect(200, display.GetAsync($"/api/state?after={revision}&waitMs=10000"));
        Assert.True(watch.ElapsedMilliseconds < 5000, "a stale revision waited");
        var current = stale.GetProperty("state").GetProperty("revision").GetInt64();
        // With the current revision and a 50 ms wait, the poll times out and still answers 200
        // with the unchanged revision.
        var idle = await Expect(200, display.GetAsync($"/api/state?after={current}&waitMs=50"));
        Assert.Equal(current, idle.GetProperty("state").GetProperty("revision").GetInt64());
    }

    // Job 5
    [Fact]
    public async Task RemoteCommandsSetTheStateTheDisplayShows()
    {
        // The pair gives a remote with an owner token and the display's own client.
        var p = await app.PairAsync();
        // Both uploads are deferred, so neither changes what the display shows before
        // gallery.show.
        var a = await UploadAsync(p.Remote, "a.jpg");
        var b = await UploadAsync(p.Remote, "b.jpg");
        Task<JsonElement> Command(string type, object? payload = null) => CommandAsync(p.Remote, type, payload);

        // gallery.show switches the screen to media mode and starts a slideshow of both streams,
        // playing, every 30 seconds.
        var s = await Command("gallery.show", new { items = new[] { new { streamId = a }, new { streamId = b } }, mode = "slideshow", intervalSeconds = 30 });
        var gallery = s.GetProperty("gallery");
        Assert.Equal("media", s.GetProperty("mode").GetString());
        Assert.Equal("slideshow", gallery.GetProperty("layout").GetString());
        Assert.True(gallery.GetProperty("playing").GetBoolean());
        Assert.Equal(30, gallery.GetProperty("intervalSeconds").GetInt32());
        Assert.Equal(new[] { a, b }, gallery.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("streamId").GetString()));

        s = await Command("gallery.pause");
        Assert.False(s.GetProperty("gallery").GetProperty("playing").GetBoolean());
        // With the gallery paused at index 0, next moves to index 1, so the second upload becomes
        // the current image.
        s = await Command("gallery.next");
        Assert.Equal(1, s.GetProperty("gallery").GetProperty("activeIndex").GetInt32());
        Assert.Equal(b, s.GetProperty("current").GetProperty("imageStreamId").GetString());
        // The collage layout shows every item at once, so no single image is current and the id
        // reads null.
        s = await Command("gallery.collage");
        Assert.Equal("collage", s.GetProperty("gallery").GetProperty("layout").GetString());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("current").GetProperty("imageStreamId").ValueKind);

        // Opening one stream puts the gallery in focus mode with that stream as the current image.
        s = await Command("gallery.openStream", new { streamId = a });
        Assert.Equal("focus", s.GetProperty("gallery").GetProperty("mode").GetString());
        Assert.Equal(a, s.GetProperty("current").GetProperty("imageStreamId").GetString());
        // The transform is stored under presentation.photoView, and the numbers read back exactly
        // as sent: zoom 2.5 and centre 30, 70.
        s = await Command("photo.transform", new { streamId = a, zoom = 2.5, centerX = 30, centerY = 70 });
        var view = s.GetProperty("presentation").GetProperty("photoView");
        Assert.Equal(a, view.GetProperty("streamId").GetString());
        Assert.Equal([2.5, 30, 70], new[] { "zoom", "centerX", "centerY" }.Select(name => view.GetProperty(name).GetDouble()));

        // Gallery walls are keyed by source, so this wall appears under galleryWalls.photos with
        // its one frame.
        s = await Command("gallerywall.set", new
        {
            source = "photos",
            settings = new { enabled = true, preset = "grid", frames = new[] { new { id = b, x = 0, y = 0, width = 0.5, height = 0.5 } } }
        });
        var wall = s.GetProperty("galleryWalls").GetProperty("photos");
        Assert.True(wall.GetProperty("enabled").GetBoolean());
        Assert.Equal(b, wall.GetProperty("frames")[0].GetProperty("id").GetString());

        // Setting a single image drops the gallery entirely, so the gallery reads as JSON null.
        s = await Command("image.set", new { streamId = b });
        Assert.Equal(b, s.GetProperty("current").GetProperty("imageStreamId").GetString());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("gallery").ValueKind);
        // seekRevision reads 1 because this is the first seek on this newly paired display.
        s = await Command("media.seek", new { position = 12.5, muted = false });
        Assert.Equal(12.5, s.GetProperty("playback").GetProperty("position").GetDouble());
        Assert.Equal(1, s.GetProperty("playback").GetProperty("seekRevision").GetInt64());
        Assert.False(s.GetProperty("playback").GetProperty("muted").GetBoolean());
        s = await Command("media.pause");
        Assert.True(s.GetProperty("playback").GetProperty("paused").GetBoolean());

        // The colour is sent in upper case and read back in lower case.
        s = await Command("presentation.set", new { fit = "fill", backgroundColor = "#A0B0C0" });
        Assert.Equal("fill", s.GetProperty("presentation").GetProperty("fit").GetString());
        Assert.Equal("#a0b0c0", s.GetProperty("presentation").GetProperty("backgroundColor").GetString());
        s = await Command("fullscreen.request");
        Assert.True(s.GetProperty("fullscreen").GetProperty("requested").GetBoolean());
        s = await Command("fullscreen.clear");
        Assert.False(s.GetProperty("fullscreen").GetProperty("requested").GetBoolean());

        // Refused commands answer 400 and leave the state alone.
        await Expect(400, p.Remote.PostAsJsonAsync("/api/command", new { type = "presentation.set", payload = new { fit = "huge" } }));
        // The art.focus request names a work that does not exist, so it is refused.
        await Expect(400, p.Remote.PostAsJsonAsync("/api/command", new { type = "art.focus", payload = new { workId = "none", zoom = 2, centerX = 50, centerY = 50 } }));
        // A type that is only whitespace is refused.
        await Expect(400, p.Remote.PostAsJsonAsync("/api/command", new { type = " " }));

        // Any other type is kept as the last command; image.clear empties the screen.
        await Command("ambient.wave", new { color = "blue" });
        // The state is read from the display's side to show that the remote's commands reached it.
        var shown = await StateOf(p.Display);
        Assert.Equal("ambient.wave", shown.GetProperty("lastCommand").GetProperty("type").GetString());
        // An unknown command type is only recorded and leaves the current image, the second
        // upload, in place.
        Assert.Equal(b, shown.GetProperty("current").GetProperty("imageStreamId").GetString());
        s = await Command("image.clear");
        Assert.Equal("idle", s.GetProperty("mode").GetString());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("current").GetProperty("imageStreamId").ValueKind);
        // After image.clear there is no gallery left to step through, so gallery.next is refused.
        await Expect(400, p.Remote.PostAsJsonAsync("/api/command", new { type = "gallery.next" }));
        // A client with no token cannot send commands at all.
        await Expect(401, app.Client().PostAsJsonAsync("/api/command", new { type = "gallery.next" }));
    }

    // Job 6
    [Fact]
    public async Task OwnerDisconnectsAndDisplayLogoutBothEndThePairing()
    {
        var p = await app.PairAsync();
        await Expect(200, p.Remote.PostAsync("/api/pair/disconnect", null));
        // Disconnecting cancels the owner's token straight away.
        await Expect(401, p.Remote.GetAsync("/api/state"));
        var state = await StateOf(p.Display);
        Assert.False(state.GetProperty("pair").GetProperty("paired").GetBoolean());
        Assert.Equal("pair.disconnect", state.GetProperty("lastCommand").GetProperty("type").GetString());

        // The display shows a fresh code; a new owner pairs, then the display signs out.
        var code = state.GetProperty("pair").GetProperty("code").GetString();
        // The new owner pairs with the fresh code the display shows after the disconnect.
        var token = (await Expect(200, app.Client().PostAsJsonAsync("/api/pair", new { code }))).GetProperty("token").GetString();
        // Logout is sent by the display itself. It unpairs, records display.logout and shows a new
        // six-digit code.
        var logout = await Expect(200, p.Display.PostAsync("/api/display/logout", null));
        Assert.Equal("display.logout", logout.GetProperty("state").GetProperty("lastCommand").GetProperty("type").GetString());
        Assert.False(logout.GetProperty("state").GetProperty("pair").GetProperty("paired").GetBoolean());
        Assert.Matches("^[0-9]{6}$", logout.GetProperty("state").GetProperty("pair").GetProperty("code").GetString());
        // The new owner's token, here sent as a query parameter, stops working after the display
        // logs out.
        await Expect(401, app.Client().GetAsync("/api/state?token=" + token));
        // The display still authenticates with its own id and secret after logout.
        await Expect(200, p.Display.GetAsync("/api/state"));
        // Without the display's headers, logout is unauthorized.
        await Expect(401, app.Client().PostAsync("/api/display/logout", null));
    }

    // Job 7
    [Fact]
    public async Task HealthDebugIpAndCorsAnswer()
    {
        // The client comes from a private address, which the shared app accepts; that app runs in
        // router access mode.
        var client = app.Client("192.168.1.77");
        var health = await Expect(200, client.GetAsync("/health"));
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrWhiteSpace(health.GetProperty("version").GetString()));
        var debug = await Expect(200, client.GetAsync("/api/debug/ip"));
        Assert.Equal("router", debug.GetProperty("accessMode").GetString());
        Assert.Equal("192.168.1.77", debug.GetProperty("clientIp").GetString());

        // For a preflight that carries an Origin, the server echoes that origin and lists the
        // allowed methods and the custom token header.
        using var preflight = await Send(client, HttpMethod.Options, "/api/command", ("Origin", "https://remote.example"));
        Assert.Equal(204, (int)preflight.StatusCode);
        Assert.Equal("https://remote.example", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Contains("X-LansaZa-Token", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
        using var plain = await client.GetAsync("/health");
        // A plain request without an Origin gets the wildcard origin instead.
        Assert.Equal("*", plain.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    // Job 8
    [Fact]
    public async Task SponsorAndWebAdSettingsReachTheClients()
    {
        // A separate app that is given sponsor and advert settings. It is disposed at the end of
        // the test so it does not affect the shared app.
        using var configured = new TestApp(("LANSAZA_SPONSOR_NAME", "Acme"), ("LANSAZA_SPONSOR_MESSAGE", "Thanks for watching"),
            ("LANSAZA_SPONSOR_URL", "https://acme.example/"), ("LANSAZA_SPONSOR_REPORT_URL", "https://acme.example/report"),
            ("LANSAZA_ADSENSE_ENABLED", "1"), ("LANSAZA_ADSENSE_CMP_READY", "1"),
            ("LANSAZA_ADSENSE_CLIENT_ID", "ca-pub-1234567890123456"), ("LANSAZA_ADSENSE_SLOT_ID", "1234567890"));
        var client = configured.Client();
        var sponsor = (await Expect(200, client.GetAsync("/api/sponsor"))).GetProperty("data");
        Assert.Equal("Acme", sponsor.GetProperty("sponsorName").GetString());
        Assert.Equal("Thanks for watching", sponsor.GetProperty("sponsorMessage").GetString());
        Assert.Equal("https://acme.example/", sponsor.GetProperty("sponsorUrl").GetString());
        // Configured sponsor values mean the placeholder flag reads false.
        Assert.False(sponsor.GetProperty("sponsorPlaceholder").GetBoolean());
        using var adsResponse = await client.GetAsync("/api/advertising/web");
        // The advert settings are sent with no-store, so clients fetch them fresh each time.
        Assert.True(adsResponse.Headers.CacheControl!.NoStore);
        var ads = (await adsResponse.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        Assert.Equal("ca-pub-1234567890123456", ads.GetProperty("clientId").GetString());
        Assert.Equal("1234567890", ads.GetProperty("slotId").GetString());

        // Unconfigured, both answer no data.
        Assert.Equal(JsonValueKind.Null, (await Expect(200, app.Client().GetAsync("/api/sponsor"))).GetProperty("data").ValueKind);
        // The shared app has neither setting, so both endpoints still answer 200 with null data.
        Assert.Equal(JsonValueKind.Null, (await Expect(200, app.Client().GetAsync("/api/advertising/web"))).GetProperty("data").ValueKind);
    }

    // Job 9
    [Fact]
    public async Task HomePageAndDownloadsAreServedButPathsAreRefused()
    {
        var client = app.Client();
        using var home = await client.GetAsync("/");
        Assert.Equal(200, (int)home.StatusCode);
        Assert.Equal("text/html", home.Content.Headers.ContentType?.MediaType);
        Assert.Contains("LansaZa", await home.Content.ReadAsStringAsync());

        // Downloads are served from a downloads folder under the test's base directory, created
        // here if it is missing.
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "downloads")).FullName;
        var name = $"lansaza-{Guid.NewGuid():N}.apk";
        // This file sits one level above the downloads folder, in the place a path-escape request
        // would reach.
        var outside = Path.Combine(AppContext.BaseDirectory, $"outside-{Guid.NewGuid():N}.txt");
        // A dot-prefixed name inside the downloads folder, which must not be served.
        var hidden = Path.Combine(folder, $".hidden-{Guid.NewGuid():N}");
        byte[] bytes = [1, 2, 3, 4, 5];
        try
        {
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            File.WriteAllText(outside, "private");
            File.WriteAllText(hidden, "private");
            using var download = await client.GetAsync("/downloads/" + name);
            Assert.Equal(200, (int)download.StatusCode);
            Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
            // The download is sent as an attachment under its own file name, read here without
            // quotes.
            Assert.Equal(name, download.Content.Headers.ContentDisposition?.FileName?.Trim('"'));

            // Encoded slashes and parent steps must not lead out of the folder; they answer 404
            // like a missing file.
            await Expect(404, client.GetAsync("/downloads/sub%2F..%2F..%2F" + Path.GetFileName(outside)));
            await Expect(404, client.GetAsync("/downloads/" + Path.GetFileName(hidden)));
            await Expect(404, client.GetAsync("/downloads/missing-" + name));
        }
        finally
        {
            // Runs even when an assertion fails. File.Delete does nothing for a file that does not
            // exist.
            File.Delete(Path.Combine(folder, name));
            File.Delete(outside);
            File.Delete(hidden);
        }
    }

    // Rule: pairing code format, single use, and the five-minute expiry.
    [Fact]
    public async Task PairingCodeWorksOnceAndExpires()
    {
        // A private app, because the pairing clock is replaced below and must not move time for
        // other tests.
        using var fresh = new TestApp();
        var clock = new ShiftedClock();
        // Reflection puts ShiftedClock into PairingService's private _clock field. Renaming that
        // field breaks this test.
        typeof(PairingService).GetField("_clock", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(fresh.Services.GetRequiredService<DisplayRegistry>().Pairing, clock);
        var remote = fresh.Client();
        var (display, code) = await RegisterAsync(fresh);
        var expiresAt = (await StateOf(display)).GetProperty("pair").GetProperty("codeExpiresAtMs").GetInt64();
        // The code expires between four and five minutes from now.
        Assert.InRange(expiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 4 * 60_000, 5 * 60_000);

        // Five digits, or any letters, fail the format check and give 400.
        await Expect(400, remote.PostAsJsonAsync("/api/pair", new { code = code[..5] }));
        await Expect(400, remote.PostAsJsonAsync("/api/pair", new { code = "abcdef" }));
        // Adding one modulo 1,000,000 gives another well-formed code, 999999 becoming 000000. No
        // display here shows it, so it gives 404.
        await Expect(404, remote.PostAsJsonAsync("/api/pair", new { code = ((int.Parse(code) + 1) % 1_000_000).ToString("D6") }));

        // Moving the clock to 5 minutes 1 second puts the current code past its expiry.
        clock.Offset = TimeSpan.FromMinutes(5) + TimeSpan.FromSeconds(1);
        await Expect(404, remote.PostAsJsonAsync("/api/pair", new { code }));
        // Reading the state after expiry shows a newly issued code.
        var renewed = (await StateOf(display)).GetProperty("pair").GetProperty("code").GetString()!;
        Assert.NotEqual(code, renewed);

        // Spaces or dashes in a typed code are ignored; a used code does not work again.
        var paired = await Expect(200, remote.PostAsJsonAsync("/api/pair", new { code = renewed[..3] + " " + renewed[3..] }));
        Assert.Equal("owner", paired.GetProperty("role").GetString());
        await Expect(404, remote.PostAsJsonAsync("/api/pair", new { code = renewed }));
        // Once the display is paired, it shows no code.
        Assert.Equal(JsonValueKind.Null, (await StateOf(display)).GetProperty("pair").GetProperty("code").ValueKind);
    }

    // Rule: only the owner may clear or disconnect the screen.
    [Fact]
    public async Task GuestCannotClearOrDisconnectTheScreen()
    {
        var p = await app.PairAsync();
        var invite = (await Expect(200, p.Remote.PostAsync("/api/remotes/invite", null))).GetProperty("data").GetProperty("inviteCode").GetString();
        // The guest joins from another LAN address with the owner's invite code.
        var joined = await Expect(200, app.Client("192.168.1.21").PostAsJsonAsync("/api/remotes/join", new { inviteCode = invite }));
        Assert.Equal("guest", joined.GetProperty("role").GetString());
        var guest = Remote(app, "192.168.1.21", joined.GetProperty("token").GetString()!);

        // A guest is forbidden from clearing or disconnecting, whether by command type or by the
        // disconnect endpoint.
        await Expect(403, guest.PostAsJsonAsync("/api/command", new { type = "display.clear" }));
        await Expect(403, guest.PostAsJsonAsync("/api/command", new { type = "pair.disconnect" }));
        await Expect(403, guest.PostAsync("/api/pair/disconnect", null));
        // Ordinary commands are still open to a guest.
        await CommandAsync(guest, "fullscreen.request");
        var state = (await Expect(200, p.Remote.GetAsync("/api/state"))).GetProperty("state");
        // The owner and the guest are both counted as connected.
        Assert.Equal(2, state.GetProperty("pair").GetProperty("connectedRemotes").GetInt32());

        // display.clear also clears the fullscreen request the guest made.
        var cleared = await CommandAsync(p.Remote, "display.clear");
        Assert.False(cleared.GetProperty("fullscreen").GetProperty("requested").GetBoolean());
        // Sent as a command by the owner, pair.disconnect ends the owner's and the guest's tokens
        // alike.
        await CommandAsync(p.Remote, "pair.disconnect");
        await Expect(401, p.Remote.GetAsync("/api/state"));
        await Expect(401, guest.GetAsync("/api/state"));
        Assert.False((await StateOf(p.Display)).GetProperty("pair").GetProperty("paired").GetBoolean());
    }

    // Rule: open mode lets any address pair and command.
    [Fact]
    public async Task OpenModeAcceptsRemotesFromAnyAddress()
    {
        using var open = new TestApp(("LANSAZA_ACCESS_MODE", "open"));
        // The display registers from a private address, yet in open mode public addresses can pair
        // and send commands.
        var (_, code) = await RegisterAsync(open, "192.168.1.20");
        var token = (await Expect(200, open.Client("198.51.100.4").PostAsJsonAsync("/api/pair", new { code }))).GetProperty("token").GetString()!;
        await CommandAsync(Remote(open, "203.0.113.99", token), "fullscreen.request");
        Assert.Equal("open", (await Expect(200, open.Client().GetAsync("/api/debug/ip"))).GetProperty("accessMode").GetString());
    }

    // Rule: router mode binds remotes to the display's network (private LAN, or the same public address).
    [Fact]
    public async Task RouterModeKeepsRemotesOnTheDisplaysNetwork()
    {
        // Display on a LAN: its block and the next are the same network, another private block or a public address is not.
        var (_, lanCode) = await RegisterAsync(app, "192.168.1.50");
        // A remote on another private block cannot pair with this display.
        await Expect(403, app.Client("10.1.2.3").PostAsJsonAsync("/api/pair", new { code = lanCode }));
        var refused = await Expect(403, app.Client("203.0.113.9").PostAsJsonAsync("/api/pair", new { code = lanCode }));
        Assert.Contains("LAN-only", refused.GetProperty("message").GetString());
        // A remote in the display's own block pairs.
        var lanToken = (await Expect(200, app.Client("192.168.1.20").PostAsJsonAsync("/api/pair", new { code = lanCode }))).GetProperty("token").GetString()!;
        // The owner's token also works from the next block, which counts as the same network.
        await Expect(200, Remote(app, "192.168.2.3", lanToken).GetAsync("/api/state"));
        await Expect(403, Remote(app, "10.1.2.3", lanToken).GetAsync("/api/state"));
        var denied = await Expect(403, Remote(app, "203.0.113.9", lanToken).PostAsJsonAsync("/api/command", new { type = "fullscreen.request" }));
        Assert.Contains("LAN-only", denied.GetProperty("error").GetString());

        // Display reached through its router's public address: only that address may pair, join and use the tokens.
        const string router = "203.0.113.7";
        // This display is reached through a public address, so only that same address counts as
        // its network.
        var (_, code) = await RegisterAsync(app, router);
        await Expect(403, app.Client("198.51.100.1").PostAsJsonAsync("/api/pair", new { code }));
        var ownerToken = (await Expect(200, app.Client(router).PostAsJsonAsync("/api/pair", new { code }))).GetProperty("token").GetString()!;
        var owner = Remote(app, router, ownerToken);
        await Expect(200, owner.GetAsync("/api/state"));
        await Expect(403, Remote(app, "198.51.100.1", ownerToken).GetAsync("/api/state"));
        var invite = (await Expect(200, owner.PostAsync("/api/remotes/invite", null))).GetProperty("data").GetProperty("inviteCode").GetString();
        await Expect(403, app.Client("198.51.100.1").PostAsJsonAsync("/api/remotes/join", new { inviteCode = invite }));
        var guestToken = (await Expect(200, app.Client(router).PostAsJsonAsync("/api/remotes/join", new { inviteCode = invite }))).GetProperty("token").GetString()!;
        await Expect(200, Remote(app, router, guestToken).GetAsync("/api/remotes/session"));
        // The guest's token from the public address is refused from a private address as well.
        await Expect(403, Remote(app, "192.168.1.20", guestToken).GetAsync("/api/remotes/session"));
    }

    // Rule: lan mode refuses public clients on /api/ (not /health); trusted proxies supply the client address.
    [Fact]
    public async Task LanModeRefusesPublicClientsAsSeenThroughTrustedProxies()
    {
        // In LAN mode, only the listed proxy is trusted to name the real client.
        using var lan = new TestApp(("LANSAZA_ACCESS_MODE", "lan"), ("LANSAZA_TRUSTED_PROXIES", "10.0.0.1"));
        var publicClient = lan.Client("203.0.113.20");
        var refused = await Expect(403, publicClient.GetAsync("/api/sponsor"));
        Assert.Contains("LAN-only", refused.GetProperty("message").GetString());
        // /health lies outside /api/, so a public client still reaches it.
        await Expect(200, publicClient.GetAsync("/health"));
        await Expect(200, lan.Client("192.168.1.30").GetAsync("/api/sponsor"));

        // Through the trusted proxy the forwarded address counts; from any other peer the header is ignored.
        var viaProxy = lan.Client("10.0.0.1");
        // Through the trusted proxy the forwarded address becomes the client address, and it
        // decides access.
        var seen = await Expect(200, Send(viaProxy, HttpMethod.Get, "/api/debug/ip", ("X-Forwarded-For", "203.0.113.50")));
        Assert.Equal("203.0.113.50", seen.GetProperty("clientIp").GetString());
        await Expect(403, Send(viaProxy, HttpMethod.Get, "/api/sponsor", ("X-Forwarded-For", "203.0.113.50")));
        await Expect(200, Send(viaProxy, HttpMethod.Get, "/api/sponsor", ("X-Forwarded-For", "192.168.1.31")));
        // The forwarded header from an untrusted peer is ignored, and the peer's own address is
        // used.
        var spoofed = await Expect(200, Send(lan.Client("10.0.0.2"), HttpMethod.Get, "/api/debug/ip", ("X-Forwarded-For", "203.0.113.50")));
        Assert.Equal("10.0.0.2", spoofed.GetProperty("clientIp").GetString());
    }

    // ---- helpers ----

    private static async Task<JsonElement> Expect(int status, Task<HttpResponseMessage> call)
    {
        using var response = await call;
        // The body is read before the status check so that a failing assertion prints what the
        // server said.
        var text = await response.Content.ReadAsStringAsync();
        Assert.True((int)response.StatusCode == status, $"expected {status}, got {(int)response.StatusCode}: {text}");
        // An empty body gives a default JsonElement. Otherwise the root is cloned so it stays
        // usable apart from its parsed document.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private static Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string url, params (string Name, string Value)[] headers)
    {
        // Headers go on this one request, so they never stick to the client's default headers.
        var request = new HttpRequestMessage(method, url);
        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        return client.SendAsync(request);
    }

    private static HttpClient Remote(TestApp app, string ip, string token)
    {
        var client = app.Client(ip);
        // Later requests from this client carry the token and come from the given address.
        client.DefaultRequestHeaders.Add("X-LansaZa-Token", token);
        return client;
    }

    /// <summary>Registers a new display from <paramref name="ip"/> and reads the code it shows.</summary>
    private static async Task<(HttpClient Display, string Code)> RegisterAsync(TestApp app, string ip = "192.168.1.20")
    {
        var display = app.Client(ip);
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", "display-" + Guid.NewGuid().ToString("N")[..8]);
        // The first secret request registers the display. The secret is then attached to every
        // later request.
        var secret = (await Expect(200, display.GetAsync("/api/display/secret"))).GetProperty("secret").GetString()!;
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", secret);
        // The new, unpaired display shows its pairing code in the state.
        return (display, (await StateOf(display)).GetProperty("pair").GetProperty("code").GetString()!);
    }

    private static async Task<JsonElement> StateOf(HttpClient display) =>
        (await Expect(200, display.GetAsync("/api/state"))).GetProperty("state");

    private static async Task<JsonElement> CommandAsync(HttpClient remote, string type, object? payload = null)
    {
        var body = await Expect(200, remote.PostAsJsonAsync("/api/command", new { type, payload }));
        // The server echoes the command type, which confirms the command it applied.
        Assert.Equal(type, body.GetProperty("data").GetProperty("type").GetString());
        return body.GetProperty("data").GetProperty("state");
    }

    /// <summary>Uploads a tiny JPEG without showing it and returns its stream id.</summary>
    private static async Task<string> UploadAsync(HttpClient remote, string filename)
    {
        var content = new ByteArrayContent([0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0xFF, 0xD9]);
        content.Headers.ContentType = new("image/jpeg");
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/upload/image") { Content = content };
        request.Headers.Add("X-Filename", filename);
        // The deferred variant stores the image without showing it.
        request.Headers.Add("X-Variant", "deferred");
        return (await Expect(200, remote.SendAsync(request))).GetProperty("data").GetProperty("streamId").GetString()!;
    }

    /// <summary>The system clock moved forward by <see cref="Offset"/>.</summary>
    private sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan Offset { get; set; }
        /// <summary>
        /// Offset starts at zero, so the clock follows the system clock until a test moves it
        /// forward.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
    }
}
