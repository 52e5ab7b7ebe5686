using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LansaZa.Api.Services;
using LansaZa.Api.Services.ArtProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using static LansaZa.Api.Tests.Http;

namespace LansaZa.Api.Tests;

/// <summary>The art jobs through the museum stand-ins (stubs/LansaZa.StandIns), one app for the class.</summary>
public sealed class ArtTests : IClassFixture<ArtTests.Fixture>
{
    /// <summary>
    /// xUnit builds this fixture once for all ArtTests facts and disposes it after the last one, so
    /// the app and its art cache are shared. Each fact pairs its own display, which keeps their
    /// screen states apart.
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        // nga-1 declares the size of its image; nga-2 declares one its image does not have.
        internal TestApp App { get; } = ArtKit.App(ArtKit.Manifest(
            ArtKit.Nga("1", "https://images.metmuseum.org/CRDImages/ad/original/DP215410.jpg", 480, 281),
            ArtKit.Nga("2", "https://images.metmuseum.org/CRDImages/ep/original/DT1502_cropped2.jpg", 999, 999)));
        public void Dispose() => App.Dispose();
    }

    private readonly TestApp app;
    public ArtTests(Fixture fixture) => app = fixture.App;

    [Fact]
    public async Task ArtProvidersListEachSourceAndWhetherItIsOn()
    {
        // An unpaired client reads the provider list.
        var (status, body) = await Send(app.Client(), "/api/art/providers");
        Assert.Equal(HttpStatusCode.OK, status);
        // ToDictionary throws on a repeated id, and indexing an absent id below throws
        // KeyNotFoundException. A duplicated or missing provider therefore also fails the test.
        var enabled = body.GetProperty("data").EnumerateArray()
            .ToDictionary(provider => provider.GetProperty("id").GetString()!, provider => provider.GetProperty("enabled").GetBoolean());
        foreach (var on in new[] { "cma", "met", "aic", "smithsonian", "nga" }) Assert.True(enabled[on], on);
        foreach (var off in new[] { "getty", "nypl", "dali" }) Assert.False(enabled[off], off);
    }

    [Fact]
    public async Task ArtCatalogServesFeaturedClassicsAndTheirArtists()
    {
        var client = app.Client();
        var catalog = (await Send(client, "/api/art/catalog")).Body.GetProperty("data");
        // Order matters here: the items keep this featured order, and the artists below come back
        // in name order with one work each.
        Assert.Equal(["classic-wheat-field-with-cypresses", "classic-the-harvesters", "classic-aristotle-with-a-bust-of-homer"], ArtKit.Ids(catalog.GetProperty("items")));
        Assert.Equal(3, catalog.GetProperty("total").GetInt32());
        var artists = (await Send(client, "/api/art/artists")).Body.GetProperty("data").EnumerateArray()
            .Select(artist => (artist.GetProperty("name").GetString(), artist.GetProperty("count").GetInt32()));
        Assert.Equal([("Pieter Bruegel the Elder", 1), ("Rembrandt (Rembrandt van Rijn)", 1), ("Vincent van Gogh", 1)], artists);

        // Text, artist and screen-shape filters narrow the classics; unknown values are refused.
        async Task<string[]> Only(string query) => ArtKit.Ids((await Send(client, "/api/art/catalog?" + query)).Body.GetProperty("data").GetProperty("items"));
        Assert.Equal(["classic-the-harvesters"], await Only("q=harvesters"));
        Assert.Equal(["classic-wheat-field-with-cypresses"], await Only("artists=Vincent%20van%20Gogh"));
        // screen=classic keeps only The Harvesters, so among the three classics only its stored
        // width and height fit the classic screen shape.
        Assert.Equal(["classic-the-harvesters"], await Only("screen=classic"));
        // category=painting keeps all three works.
        Assert.Equal(3, (await Only("category=painting")).Length);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/api/art/catalog?category=sculpture")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/api/art/catalog?screen=tv")).Status);
    }

    [Fact]
    public async Task ArtMuseumSearchFindsWorksAtEachMuseum()
    {
        var client = app.Client();
        // Each query must find exactly one work at its museum, since Assert.Single fails on none
        // or several. The catalog id is the source plus the museum's own id, and the Smithsonian
        // id keeps its edanmdm: prefix.
        foreach (var (source, query, id) in new[]
        {
            ("met", "Washington", "met-11417"), ("aic", "Bedroom", "aic-28560"),
            ("cma", "Plane Trees", "cma-135299"), ("smithsonian", "Yellowstone", "smithsonian-edanmdm:saam_1928.7.1")
        })
        {
            // The query is escaped, so a two-word query such as Plane Trees travels as a single q
            // value.
            var (status, body) = await Send(client, $"/api/art/catalog?source={source}&q={Uri.EscapeDataString(query)}");
            Assert.Equal(HttpStatusCode.OK, status);
            var work = Assert.Single(body.GetProperty("data").GetProperty("items").EnumerateArray());
            Assert.Equal(id, work.GetProperty("id").GetString());
            // Search results must already be cleared: a CC0 licence and an https image address.
            Assert.Equal("CC0", work.GetProperty("license").GetString());
            Assert.StartsWith("https://", work.GetProperty("imageUrl").GetString());
        }
        // An unknown source name is refused instead of giving an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/api/art/catalog?source=louvre&q=x")).Status);
    }

    [Fact]
    public async Task ArtBrowseMergesEverySourceAndKeepsToItsCategory()
    {
        var client = app.Client();
        var all = (await Send(client, "/api/art/catalog?source=browse&category=all")).Body.GetProperty("data").GetProperty("items");
        var providers = all.EnumerateArray().Select(work => work.GetProperty("provider").GetString()).ToHashSet();
        // Superset passes only when the returned providers include all five, so browse must bring
        // back at least one work from every enabled source.
        Assert.Superset(new HashSet<string?> { "met", "aic", "cma", "smithsonian", "nga" }, providers);
        // Works from the bundled explore collection are part of the browse merge as well.
        Assert.Contains("explore-horse-fair", ArtKit.Ids(all));

        var ocean = (await Send(client, "/api/art/catalog?source=browse&category=ocean")).Body.GetProperty("data").GetProperty("items");
        // Order() makes this check independent of order. The explore test below checks the same
        // two works in their own order.
        Assert.Equal(["explore-garden-sainte-adresse", "explore-great-wave"], ArtKit.Ids(ocean).Order());
        // browse refuses an unknown category, just as the plain catalog does.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/api/art/catalog?source=browse&category=sculpture")).Status);
    }

    [Fact]
    public async Task ArtExploreFiltersTheBundledCollection()
    {
        var client = app.Client();
        async Task<JsonElement> Page(string query) => (await Send(client, "/api/explore?" + query)).Body.GetProperty("data");
        var page = await Page("");
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        Assert.Equal(["ocean", "landscape", "wildlife"], page.GetProperty("categories").EnumerateArray().Select(category => category.GetProperty("id").GetString()));
        string[] Works(JsonElement data) => data.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("work").GetProperty("id").GetString()!).ToArray();
        // Order is checked here: within ocean, great-wave comes before garden.
        Assert.Equal(["explore-great-wave", "explore-garden-sainte-adresse"], Works(await Page("category=ocean")));
        Assert.Equal(["explore-horse-fair"], Works(await Page("q=horses")));
        // favorites filters by the given work id, here the same work that q=horses finds.
        Assert.Equal(["explore-horse-fair"], Works(await Page("favorites=explore-horse-fair")));
        // None of the three bundled works is portrait, so this filter gives an empty page, not an
        // error.
        Assert.Empty(Works(await Page("orientation=portrait")));
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(client, "/api/explore?category=sculpture")).Status);
    }

    [Fact]
    public async Task ArtDisplayShowsAndSteersASlideshow()
    {
        var paired = await app.PairAsync();
        // Returns the art state on 200 and the whole body otherwise, so error cases can still be
        // checked by status alone.
        async Task<(HttpStatusCode Status, JsonElement Art)> Art(object request)
        {
            var (status, body) = await Send(paired.Remote, "/api/art/display", request);
            return (status, status == HttpStatusCode.OK ? body.GetProperty("data").GetProperty("state").GetProperty("art") : body);
        }
        // Stepping with nothing shown is a 409 conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Art(new { action = "next" })).Status);

        // A slideshow of two works at a 60-second interval puts the display in art mode and starts
        // playing.
        var (status, art) = await Art(new { ids = new[] { "classic-the-harvesters", "explore-great-wave" }, action = "slideshow", intervalSeconds = 60 });
        Assert.Equal(HttpStatusCode.OK, status);
        var state = (await Send(paired.Display, "/api/state")).Body.GetProperty("state");
        Assert.Equal("art", state.GetProperty("mode").GetString());
        Assert.Equal(["classic-the-harvesters", "explore-great-wave"], ArtKit.Ids(state.GetProperty("art").GetProperty("items")));
        Assert.True(state.GetProperty("art").GetProperty("playing").GetBoolean());
        // artAccess carries the display id and key that ImageUrl later builds image addresses
        // from.
        Assert.Equal(paired.DisplayId, state.GetProperty("artAccess").GetProperty("displayId").GetString());

        // With two items, next moves the index from 0 to 1 and previous brings it back to 0.
        Assert.Equal(1, (await Art(new { action = "next" })).Art.GetProperty("activeIndex").GetInt32());
        Assert.Equal(0, (await Art(new { action = "previous" })).Art.GetProperty("activeIndex").GetInt32());
        // pause clears playing and play sets it again.
        Assert.False((await Art(new { action = "pause" })).Art.GetProperty("playing").GetBoolean());
        Assert.True((await Art(new { action = "play" })).Art.GetProperty("playing").GetBoolean());
        art = (await Art(new { action = "settings", intervalSeconds = 1, showCaption = true, mat = "black", frame = "walnut", brightness = 10 })).Art;
        // Out-of-range settings are pulled into range: an interval of 1 second becomes 5 and a
        // brightness of 10 becomes 50. Caption, mat and frame are kept as sent.
        Assert.Equal((5, true, "black", "walnut", 50), (art.GetProperty("intervalSeconds").GetInt32(), art.GetProperty("showCaption").GetBoolean(),
            art.GetProperty("mat").GetString(), art.GetProperty("frame").GetString(), art.GetProperty("brightness").GetInt32()));

        (status, var stopped) = await Send(paired.Remote, "/api/art/display", new { action = "stop" });
        Assert.Equal(HttpStatusCode.OK, status);
        // Stop returns the display to idle and makes art null, not an empty list.
        Assert.Equal("idle", stopped.GetProperty("data").GetProperty("state").GetProperty("mode").GetString());
        Assert.Equal(JsonValueKind.Null, stopped.GetProperty("data").GetProperty("state").GetProperty("art").ValueKind);

        Assert.Equal(HttpStatusCode.BadRequest, (await Art(new { action = "shuffle" })).Status);
        // Bad input gives 400, whether the action or a work id is unknown. The same show from an
        // unpaired client gives 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await Art(new { ids = new[] { "unknown-work" }, action = "show" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(app.Client(), "/api/art/display", new { ids = new[] { "classic-the-harvesters" }, action = "show" })).Status);
    }

    [Fact]
    public async Task ArtImageBytesAreFetchedCheckedAndCached()
    {
        var paired = await app.PairAsync();
        const string id = "classic-wheat-field-with-cypresses";
        await ArtKit.Show(paired, id);
        var url = await ArtKit.ImageUrl(paired, id);
        // The first fetch must download the image, and its bytes must equal the test output's
        // wheat-field.jpg exactly.
        using var first = await paired.Display.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal("image/jpeg", first.Content.Headers.ContentType?.MediaType);
        var bytes = await first.Content.ReadAsByteArrayAsync();
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", "wheat-field.jpg")), bytes);

        // The checked copy is kept under its content hash with the size ffmpeg confirmed, and served again.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The lowercase hex SHA-256 of the served bytes must name an info file, so the bytes
        // served are the bytes stored in the cache.
        var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.Root, "art-cache", hash + ".info.json"))).RootElement;
        Assert.Equal((480, 376), (info.GetProperty("Width").GetInt32(), info.GetProperty("Height").GetInt32()));
        Assert.Equal(bytes, await paired.Display.GetByteArrayAsync(url));

        // Without artDisplay and artKey, the image route answers 401 even for a known work.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync($"/api/art/image/{id}")).StatusCode);
        // Replacing the last eight characters of the address, the end of artKey, with zeros must
        // be refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await paired.Display.GetAsync(url[..^8] + "00000000")).StatusCode);
        // A valid key with an unknown work id gives 404, not 401.
        Assert.Equal(HttpStatusCode.NotFound, (await paired.Display.GetAsync(url.Replace(id, "unknown"))).StatusCode);
    }

    [Fact]
    public async Task ArtPreparationQueuesWorksForTheDisplayAndReportsReadiness()
    {
        var paired = await app.PairAsync();
        var batch = await ArtKit.Prepare(paired);
        var read = (await Send(paired.Remote, "/api/art/preparation")).Body.GetProperty("data");
        Assert.Equal(batch, read.GetProperty("batchId").GetString());
        // online stays false until the display has sent an accepted report for this batch.
        Assert.False(read.GetProperty("online").GetBoolean());

        var queue = (await Send(paired.Display, "/api/display/art-preparation")).Body.GetProperty("data");
        Assert.Equal(batch, queue.GetProperty("batchId").GetString());
        // The display receives the items in the order the remote queued them.
        Assert.Equal(["classic-the-harvesters", "explore-great-wave"],
            queue.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("work").GetProperty("id").GetString()));

        // This report names the current batch and both items, each with its queued zoom and a
        // known status.
        var (status, _) = await Send(paired.Display, "/api/display/art-preparation", new
        {
            batchId = batch,
            items = new[] { new { id = "classic-the-harvesters", status = "ready", zoom = 1.0 }, new { id = "explore-great-wave", status = "preview", zoom = 2.0 } }
        });
        // The report in which everything matches the batch is accepted.
        Assert.Equal(HttpStatusCode.OK, status);
        read = (await Send(paired.Remote, "/api/art/preparation")).Body.GetProperty("data");
        Assert.True(read.GetProperty("online").GetBoolean());
        // After the accepted report, the remote sees the display online along with each item's
        // reported status.
        Assert.Equal(["ready", "preview"], read.GetProperty("items").EnumerateArray().Select(item => item.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task ArtPreparationRefusesBadRequestsAndReportsThatDoNotMatchTheBatch()
    {
        var paired = await app.PairAsync();
        // Requests are refused with 400 for a zoom of 5, a work listed twice, or an unknown work.
        // Zooms of 1 and 2 pass in Prepare.
        foreach (var items in new object[]
        {
            new[] { new { id = "classic-the-harvesters", zoom = 5.0 } },
            new[] { new { id = "classic-the-harvesters", zoom = 1.0 }, new { id = "classic-the-harvesters", zoom = 2.0 } },
            new[] { new { id = "unknown-work", zoom = 1.0 } }
        })
            Assert.Equal(HttpStatusCode.BadRequest, (await Send(paired.Remote, "/api/art/preparation", new { items })).Status);

        var batch = await ArtKit.Prepare(paired);
        object Item(string id, string status = "ready", double zoom = 1) => new { id, status, zoom };
        // Prepare queued the harvesters at zoom 1 and great-wave at zoom 2. Each report breaks one
        // rule against that batch: another batch id, a missing item, zoom 3 instead of 2, or the
        // unknown status done.
        foreach (var report in new object[]
        {
            new { batchId = "0123456789abcdef0123456789abcdef", items = new[] { Item("classic-the-harvesters"), Item("explore-great-wave", zoom: 2) } },
            new { batchId = batch, items = new[] { Item("classic-the-harvesters") } },
            new { batchId = batch, items = new[] { Item("classic-the-harvesters"), Item("explore-great-wave", zoom: 3) } },
            new { batchId = batch, items = new[] { Item("classic-the-harvesters"), Item("explore-great-wave", "done", 2) } }
        })
            Assert.Equal(HttpStatusCode.Conflict, (await Send(paired.Display, "/api/display/art-preparation", report)).Status);
        // All four conflicts leave the batch without an accepted report, so the display never
        // counts as online.
        Assert.False((await Send(paired.Remote, "/api/art/preparation")).Body.GetProperty("data").GetProperty("online").GetBoolean());
    }

    [Fact]
    public async Task ArtRecheckKeepsMuseumWorksFoundBySearchAndTheyStillShow()
    {
        // Regression: museum lookups by the bare item id (Met, Chicago, Cleveland) and the Smithsonian
        // row under "response" came back empty, so a recheck withdrew the work and a show failed.
        var admin = ArtKit.Admin(app);
        var paired = await app.PairAsync();
        foreach (var (source, query, id) in new[]
        {
            ("met", "Washington", "met-11417"), ("aic", "Jatte", "aic-27992"),
            ("cma", "Water Lilies", "cma-135303"), ("smithsonian", "Sierra", "smithsonian-edanmdm:saam_1977.107.1")
        })
        {
            // The search must return exactly the one expected id before the recheck runs.
            var found = (await Send(app.Client(), $"/api/art/catalog?source={source}&q={query}")).Body.GetProperty("data").GetProperty("items");
            Assert.Equal([id], ArtKit.Ids(found));
            // Each recheck must still find its work through the museum's per-item lookup.
            var (status, recheck) = await Send(admin, "/api/art/admin/recheck", new { id });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(recheck.GetProperty("data").GetProperty("found").GetBoolean(), id);
            // The recheck emptied the search cache, so this show looks the work up at the museum again.
            await ArtKit.Show(paired, id);
        }
        // After the rechecks and fresh shows, the Met work's image still downloads and matches the
        // bundled met-11417.jpg.
        using var image = await paired.Display.GetAsync(await ArtKit.ImageUrl(paired, "met-11417"));
        Assert.Equal(HttpStatusCode.OK, image.StatusCode);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "images", "met-11417.jpg")), await image.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ArtImageWhoseSizeDiffersFromItsRecordIsRefused()
    {
        var paired = await app.PairAsync();
        await ArtKit.Show(paired, "nga-1", "nga-2");
        Assert.Equal(HttpStatusCode.OK, (await paired.Display.GetAsync(await ArtKit.ImageUrl(paired, "nga-1"))).StatusCode);
        var (status, body) = await Send(paired.Display, await ArtKit.ImageUrl(paired, "nga-2"));
        // The size mismatch is refused as a bad request with a JSON message, and the image is not
        // served.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("size differs", body.GetProperty("message").GetString());
    }

    [Fact]
    public void ArtRightsRefreshRunsAsAHostedService()
    {
        // The hourly loop itself waits on a one-hour PeriodicTimer; its recheck and display removal are
        // the same calls the admin recheck makes (ArtAdminRecheckAndReconcileFollowTheManifest).
        Assert.Single(app.Services.GetServices<IHostedService>().OfType<ArtRightsRefresh>());
    }
}

/// <summary>Art rights administration, each test on its own app since it withdraws and disables works.</summary>
public sealed class ArtAdminTests
{
    [Fact]
    public async Task ArtAdminDecidesProvidersAndQuarantinesFromLoopbackOnly()
    {
        // This app's manifest holds only nga-1, declared at 480 by 281.
        using var app = ArtKit.App(ArtKit.Manifest(ArtKit.Nga("1", "https://images.metmuseum.org/CRDImages/ad/original/DP215410.jpg", 480, 281)));
        var admin = ArtKit.Admin(app);
        var lan = app.Client();
        lan.DefaultRequestHeaders.Add("X-LansaZa-Art-Admin", ArtKit.AdminToken);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(lan, "/api/art/admin/export")).Status);
        var guessed = app.Client("127.0.0.1");
        // From loopback, a token with its last character swapped (…abcdef becomes …abcdex) is also
        // forbidden.
        guessed.DefaultRequestHeaders.Add("X-LansaZa-Art-Admin", ArtKit.AdminToken[..^1] + "x");
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(guessed, "/api/art/admin/export")).Status);

        var paired = await app.PairAsync();
        await ArtKit.Show(paired, "nga-1", "classic-the-harvesters");
        var records = (await Send(admin, "/api/art/admin/export")).Body.GetProperty("data").GetProperty("records");
        // After nga-1 has been shown, the export holds a rights record for it.
        Assert.True(records.TryGetProperty("nga-1", out _));

        // A withdrawal takes the work off the screen at once; approval brings it back.
        var (status, _) = await Send(admin, "/api/art/admin/decision", new { id = "nga-1", status = "withdrawn", reason = "Rights questioned" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(["classic-the-harvesters"], await ArtKit.Shown(paired));
        // A withdrawn work cannot be shown until it is approved. An unknown decision status gives
        // 400, and an unknown work gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(paired.Remote, "/api/art/display", new { ids = new[] { "nga-1" }, action = "show" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(admin, "/api/art/admin/decision", new { id = "nga-1", status = "maybe", reason = "x" })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Send(admin, "/api/art/admin/decision", new { id = "nga-404", status = "approved", reason = "x" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(admin, "/api/art/admin/decision", new { id = "nga-1", status = "approved", reason = "Cleared" })).Status);
        // After approval, the same show succeeds again.
        await ArtKit.Show(paired, "nga-1", "classic-the-harvesters");

        // Turning a source off hides it everywhere; only configured sources can be turned on.
        Assert.Equal(HttpStatusCode.OK, (await Send(admin, "/api/art/admin/provider", new { id = "nga", enabled = false })).Status);
        // Disabling nga drops nga-1 from the display's list and keeps the harvesters.
        Assert.Equal(["classic-the-harvesters"], await ArtKit.Shown(paired));
        var providers = (await Send(app.Client(), "/api/art/providers")).Body.GetProperty("data");
        Assert.False(providers.EnumerateArray().Single(provider => provider.GetProperty("id").GetString() == "nga").GetProperty("enabled").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(app.Client(), "/api/art/catalog?source=nga")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(admin, "/api/art/admin/provider", new { id = "dali", enabled = true })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(admin, "/api/art/admin/provider", new { id = "nga", enabled = true })).Status);
        // Once nga is enabled again, its catalog with no query lists the manifest's single entry.
        Assert.Single((await Send(app.Client(), "/api/art/catalog?source=nga")).Body.GetProperty("data").GetProperty("items").EnumerateArray());

        // An operator import is quarantined whatever it claims, and the work stops showing.
        var horseFair = (await Send(app.Client(), "/api/explore?q=horses")).Body.GetProperty("data").GetProperty("items")[0].GetProperty("work");
        // An empty body is refused. The body posted next is the explore record exactly as the
        // explore API returned it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(admin, "/api/art/admin/quarantine", new { })).Status);
        var (quarantined, body) = await Send(admin, "/api/art/admin/quarantine", horseFair);
        Assert.Equal(HttpStatusCode.OK, quarantined);
        Assert.Equal("quarantined", body.GetProperty("data").GetProperty("status").GetString());
        // Once the work is quarantined, the same q=horses search finds nothing.
        Assert.Equal(0, (await Send(app.Client(), "/api/explore?q=horses")).Body.GetProperty("data").GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task ArtAdminRecheckAndReconcileFollowTheManifest()
    {
        // All three nga works are shown first. The manifest is then rewritten to keep only nga-1.
        var one = ArtKit.Nga("1", "https://images.metmuseum.org/CRDImages/ad/original/DP215410.jpg", 480, 281);
        var root = ArtKit.Manifest(one,
            ArtKit.Nga("2", "https://images.metmuseum.org/CRDImages/ep/original/DT1567.jpg", 480, 376),
            ArtKit.Nga("3", "https://images.metmuseum.org/CRDImages/ep/original/DP119115.jpg", 480, 352));
        using var app = ArtKit.App(root);
        var admin = ArtKit.Admin(app);
        var paired = await app.PairAsync();
        await ArtKit.Show(paired, "nga-1", "nga-2", "nga-3");

        // Works that leave the reviewed manifest are withdrawn on recheck and quarantined on reconcile,
        // and leave the screen either way.
        ArtKit.Manifest(root, one);
        // Manifest(root, one) has rewritten the same nga.json with only nga-1 and moved its write
        // time forward, so this recheck sees the smaller manifest.
        var (status, recheck) = await Send(admin, "/api/art/admin/recheck", new { id = "nga-2" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(recheck.GetProperty("data").GetProperty("found").GetBoolean());
        // Only the rechecked nga-2 leaves the screen. nga-3 is also gone from the manifest but
        // stays until the reconcile.
        Assert.Equal(["nga-1", "nga-3"], await ArtKit.Shown(paired));
        // nga-1 is still in the manifest, so its recheck finds it.
        Assert.True((await Send(admin, "/api/art/admin/recheck", new { id = "nga-1" })).Body.GetProperty("data").GetProperty("found").GetBoolean());

        var reconciled = (await Send(admin, "/api/art/admin/reconcile", new { provider = "nga" })).Body.GetProperty("data");
        // Reconcile counts nga-1 as approved and the two entries gone from the manifest as
        // removed. That count includes nga-2, although a recheck already withdrew it.
        Assert.Equal((1, 2), (reconciled.GetProperty("approved").GetInt32(), reconciled.GetProperty("removed").GetInt32()));
        Assert.Equal(["nga-1"], await ArtKit.Shown(paired));
        var decisions = (await Send(admin, "/api/art/admin/export")).Body.GetProperty("data").GetProperty("decisions");
        // nga-3 was never rechecked and ends up quarantined.
        Assert.Equal("quarantined", decisions.GetProperty("nga-3").GetProperty("status").GetString());
        // Reconcile is refused for met, and recheck is refused for a work id that nothing knows.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(admin, "/api/art/admin/reconcile", new { provider = "met" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(admin, "/api/art/admin/recheck", new { id = "no-such-work" })).Status);
        // The shipped featured and explore works are Met works, rechecked at the museum.
        foreach (var id in new[] { "classic-the-harvesters", "explore-great-wave" })
            Assert.True((await Send(admin, "/api/art/admin/recheck", new { id })).Body.GetProperty("data").GetProperty("found").GetBoolean(), id);
    }
}

/// <summary>The licence, host, screen-shape and image-header rules, called directly.</summary>
public sealed class ArtRuleTests
{
    /// <summary>
    /// A fully cleared CC0 work on an allowed Met image host, with rights evidence. Each case below
    /// changes one thing from it.
    /// </summary>
    private static readonly ArtWork Cleared = new("met-1", "Study", "Painter", "1850", "", "The Met", "https://www.metmuseum.org/art/1",
        "CC0", ArtLicensing.Cc0, "https://images.metmuseum.org/a.jpg", "https://images.metmuseum.org/b.jpg", 1920, 1080, "2026-01-01",
        new ArtRights("met", "1", "CC0", ArtLicensing.Cc0, "https://www.metmuseum.org/hubs/open-access", "Study — Painter. CC0.", false,
            DateTimeOffset.UnixEpoch, ["Official object 1: isPublicDomain=true"]));

    [Fact]
    public void ArtLicensingRefusesUnclearedRightsAndUnlistedImageHosts()
    {
        var rights = Cleared.Rights!;
        Assert.True(ArtLicensing.Approved(Cleared) && ArtCatalogService.Eligible(Cleared));
        ArtWork With(ArtRights changed) => Cleared with { Rights = changed };
        // Each variant breaks one rule and is refused even with attribution allowed (the second
        // argument true). The cases are a non-commercial licence, image or artwork rights other
        // than CC0, quarantine, empty evidence, a mismatched licence URL, and the artist-name
        // case.
        foreach (var refused in new[]
        {
            With(rights with { LicenseId = "CC-BY-NC-4.0", ImageRights = "CC-BY-NC-4.0" }),
            With(rights with { ImageRights = "PDM" }),
            With(rights with { ArtworkRights = "in-copyright" }),
            With(rights with { ApprovalStatus = "quarantined" }),
            With(rights with { RightsEvidence = [] }),
            With(rights with { LicenseUrl = "https://creativecommons.org/licenses/by/4.0/" }),
            Cleared with { Artist = "Salvador Dalí" }
        })
            Assert.False(ArtLicensing.Approved(refused, true));

        // A CC BY work that needs attribution passes only when the caller allows attribution.
        var attributed = With(rights with { LicenseId = "CC-BY-4.0", ImageRights = "CC-BY-4.0", ArtworkRights = "CC-BY-4.0", AttributionRequired = true,
            LicenseUrl = "https://creativecommons.org/licenses/by/4.0/" });
        Assert.False(ArtLicensing.Approved(attributed));
        Assert.True(ArtLicensing.Approved(attributed, allowAttribution: true));

        // The image host must match exactly: another host, plain http, an explicit port and user
        // info in the address are each refused.
        foreach (var image in new[] { "https://example.com/a.jpg", "http://images.metmuseum.org/a.jpg", "https://images.metmuseum.org:8443/a.jpg", "https://user@images.metmuseum.org/a.jpg" })
            Assert.False(ArtCatalogService.Eligible(Cleared with { ImageUrl = image }), image);
        Assert.False(ArtCatalogService.Eligible(Cleared with { ThumbnailUrl = "https://example.com/b.jpg" }));
        // Without a rights record, Eligible falls back to the License text: Public domain passes
        // and CC BY 4.0 does not.
        Assert.True(ArtCatalogService.Eligible(Cleared with { Rights = null, License = "Public domain" }));
        Assert.False(ArtCatalogService.Eligible(Cleared with { Rights = null, License = "CC BY 4.0" }));
    }

    [Fact]
    public void ArtScreenFilterMatchesShapeWithinThreePercentAndQualityBySides()
    {
        ArtWork Sized(int width, int height) => Cleared with { Width = width, Height = height };
        Assert.False(new ArtScreenFilter("tv", "any").Valid);
        Assert.False(new ArtScreenFilter("all", "2k").Valid);
        // The default filter accepts a 0 by 0 work, but a named shape rejects it.
        Assert.True(new ArtScreenFilter().Matches(Sized(0, 0)));
        Assert.False(new ArtScreenFilter("wide").Matches(Sized(0, 0)));
        // 2560 / 1080 ≈ 2.37 counts as ultrawide, while 1600 / 1200 ≈ 1.33 is not wide.
        Assert.True(new ArtScreenFilter("ultrawide").Matches(Sized(2560, 1080)));
        Assert.False(new ArtScreenFilter("wide").Matches(Sized(1600, 1200)));
        Assert.True(new ArtScreenFilter("portrait", "4k").Matches(Sized(2160, 3840)));
        // 2160 by 3840 meets both portrait and 4k, while 1280 by 720 falls short of hd.
        Assert.False(new ArtScreenFilter("all", "hd").Matches(Sized(1280, 720)));
    }

    [Fact]
    public async Task ArtImageDimensionsAreReadFromPngJpegAndWebpHeaders()
    {
        // The generated images go into a temporary folder that is not removed afterwards.
        var folder = Directory.CreateTempSubdirectory("lansaza-art-dimensions").FullName;
        // WebP comes in three headers: lossy (VP8), lossless (VP8L) and extended (VP8X, here for the alpha).
        foreach (var (name, source, options) in new[]
        {
            ("a.png", "color=c=red:s=6x4", ""), ("a.jpg", "color=c=red:s=6x4", ""), ("lossy.webp", "color=c=red:s=6x4", "-c:v libwebp"),
            ("lossless.webp", "color=c=red:s=6x4", "-c:v libwebp -lossless 1"), ("alpha.webp", "color=c=red@0.5:s=6x4,format=yuva420p", "-c:v libwebp")
        })
        {
            var path = Path.Combine(folder, name);
            // ffmpeg draws each file from the lavfi colour source at 6 by 4, so only the container
            // format differs.
            await ArtKit.Ffmpeg($"-f lavfi -i {source} -frames:v 1 {options} {path}");
            // Dimensions returns (width, height), so every format must read as (6, 4).
            Assert.Equal((6, 4), ArtImageInspector.Dimensions(path));
        }
        // A JPEG whose frame header sits past the first 64 KB, behind a large metadata segment.
        var jpeg = File.ReadAllBytes(Path.Combine(folder, "a.jpg"));
        var tagged = Path.Combine(folder, "tagged.jpg");
        // The inserted segment is the marker FF E1 and a length of FF FF, which is 65535 bytes
        // counting the two length bytes, hence 65533 zeros. The original frame header then lands
        // at offset 2 + 2 + 65535 = 65539 or later, past 65536.
        File.WriteAllBytes(tagged, [.. jpeg[..2], 0xFF, 0xE1, 0xFF, 0xFF, .. new byte[65533], .. jpeg[2..]]);
        Assert.Equal((6, 4), ArtImageInspector.Dimensions(tagged));
        // A PNG header that claims 30000 pixels a side is over the safe limit.
        var huge = Path.Combine(folder, "huge.png");
        byte[] header = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, .."IHDR"u8, 0, 0, 0x75, 0x30, 0, 0, 0x75, 0x30, 8, 2, 0, 0, 0];
        // The file holds only the PNG signature and the IHDR fields, with nothing after them.
        File.WriteAllBytes(huge, header);
        // The oversized claim raises InvalidDataException instead of returning a size.
        Assert.Throws<InvalidDataException>(() => ArtImageInspector.Dimensions(huge));
    }
}

internal static class ArtKit
{
    public const string AdminToken = "test-art-admin-token-0123456789abcdef";

    /// <summary>The server against the stand-ins, with the reviewed "nga" manifest under <paramref name="manifestRoot"/>.</summary>
    public static TestApp App(string manifestRoot) => new(
        ("LANSAZA_SMITHSONIAN_API_KEY", "local-standin-smithsonian-key"),
        ("LANSAZA_ART_ADMIN_TOKEN", AdminToken),
        ("LANSAZA_ART_MANIFEST_ROOT", manifestRoot))
    {
        Configure = builder => new LansaZa.StandIns.Startup().Configure(builder)
    };

    public static HttpClient Admin(TestApp app)
    {
        var admin = app.Client("127.0.0.1");
        admin.DefaultRequestHeaders.Add("X-LansaZa-Art-Admin", AdminToken);
        return admin;
    }

    /// <summary>A reviewed manifest entry whose image the museum stand-in serves.</summary>
    public static object Nga(string item, string image, int width, int height) => new
    {
        id = "nga-" + item, title = "Stand-in study " + item, artist = "Stand-in Painter", date = "1850", region = "", source = "National Gallery of Art",
        sourceUrl = "https://www.nga.gov/artworks/" + item, license = "CC0", licenseUrl = ArtLicensing.Cc0, imageUrl = image, thumbnailUrl = image,
        width, height, rightsCheckedAt = "2026-01-01", category = "Painting",
        rights = new
        {
            provider = "nga", providerItemId = item, licenseId = "CC0", licenseUrl = ArtLicensing.Cc0, rightsStatementUrl = "https://www.nga.gov/open-access",
            attributionText = "Stand-in study " + item + ". CC0.", attributionRequired = false, lastCheckedUtc = "2026-01-01T00:00:00Z",
            rightsEvidence = new[] { "Stand-in manifest entry " + item }
        }
    };

    /// <summary>
    /// Each call makes a new temporary folder, so every app reads its own manifest. The folder is
    /// left behind.
    /// </summary>
    public static string Manifest(params object[] works) => Manifest(Directory.CreateTempSubdirectory("lansaza-art-manifest").FullName, works);

    public static string Manifest(string root, params object[] works)
    {
        var path = Path.Combine(root, "nga.json");
        // When the file already exists, its previous write time is the base, so the new time is
        // the old time plus 5 s even if both writes fall in the same clock tick.
        var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UtcNow;
        File.WriteAllText(path, JsonSerializer.Serialize(works));
        // The provider reloads when the write time changes, so make sure it does.
        File.SetLastWriteTimeUtc(path, stamp.AddSeconds(5));
        return root;
    }


    /// <summary>
    /// Every element must carry an id; a missing one throws instead of failing an assertion.
    /// </summary>
    public static string[] Ids(JsonElement works) => works.EnumerateArray().Select(work => work.GetProperty("id").GetString()!).ToArray();

    public static async Task Show(Paired paired, params string[] ids)
    {
        var (status, body) = await Send(paired.Remote, "/api/art/display", new { ids, action = "show" });
        // The failure message carries the ids, the numeric status and the body.
        Assert.True(status == HttpStatusCode.OK, $"show {string.Join(",", ids)}: {(int)status} {body}");
    }

    /// <summary>The ids on the display's art list, as the display reads its state.</summary>
    public static async Task<string[]> Shown(Paired paired)
    {
        var art = (await Send(paired.Display, "/api/state")).Body.GetProperty("state").GetProperty("art");
        // After a stop, art is null, which reads as no ids.
        return art.ValueKind == JsonValueKind.Null ? [] : Ids(art.GetProperty("items"));
    }

    /// <summary>The image address a display builds from the art key in its state.</summary>
    public static async Task<string> ImageUrl(Paired paired, string id)
    {
        var access = (await Send(paired.Display, "/api/state")).Body.GetProperty("state").GetProperty("artAccess");
        // The id is escaped, so a Smithsonian id such as edanmdm:saam_1928.7.1 travels with its
        // colon as %3A.
        return $"/api/art/image/{Uri.EscapeDataString(id)}?artDisplay={access.GetProperty("displayId").GetString()}&artKey={access.GetProperty("key").GetString()}";
    }

    public static async Task<string> Prepare(Paired paired)
    {
        // Queues the two works the preparation tests expect, the harvesters at zoom 1 and
        // great-wave at zoom 2, and returns the batch id.
        var (status, body) = await Send(paired.Remote, "/api/art/preparation", new
        {
            items = new[] { new { id = "classic-the-harvesters", zoom = 1.0 }, new { id = "explore-great-wave", zoom = 2.0 } }
        });
        Assert.Equal(HttpStatusCode.OK, status);
        return body.GetProperty("data").GetProperty("batchId").GetString()!;
    }

    public static async Task Ffmpeg(string arguments)
    {
        // Needs ffmpeg on the PATH. -y overwrites existing output, and -v error limits stderr to
        // errors, which become the failure message.
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -hide_banner -v error -y " + arguments) { RedirectStandardError = true })!;
        // Stderr is read to the end before waiting for exit, so a full pipe cannot stall the
        // process.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, error);
    }
}
