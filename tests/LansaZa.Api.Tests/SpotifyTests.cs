/*
 * Tests linking a Spotify account and playing on the display against an application built just for
 * this class. That application has a client id and a callback address set and applies the
 * Configure hook from LansaZa.StandIns.Startup. The owner remote starts sign-in with authorize,
 * which returns an accounts.spotify.com URL whose state is replayed to the callback through a
 * browser client that does not follow redirects. The account status moves from disconnected to
 * authorization_pending, then to connected or authorization_failed. Once connected, a display
 * reached over loopback with its id and secret can fetch an access token and start or move
 * playback.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using static LansaZa.Api.Tests.Http;

namespace LansaZa.Api.Tests;

/// <summary>Spotify sign-in and display playback against the Spotify stand-in.</summary>
public sealed class SpotifyTests : IClassFixture<SpotifyTests.Fixture>
{
    /// <summary>
    /// Must match both the redirect_uri that Authorize expects in the sign-in URL and the browser
    /// client's base address, because the callback refuses returns that reach another host.
    /// </summary>
    private const string Callback = "http://127.0.0.1:5045/api/music/spotify/callback";

    public sealed class Fixture : IDisposable
    {
        /// <summary>
        /// A separate app instance with Spotify configured, so these settings do not reach tests
        /// that use TestAppFixture.
        /// </summary>
        internal TestApp App { get; } = new(
            ("LANSAZA_SPOTIFY_CLIENT_ID", "0123456789abcdef0123456789abcdef"), ("LANSAZA_SPOTIFY_REDIRECT_URI", Callback))
        {
            Configure = builder => new LansaZa.StandIns.Startup().Configure(builder)
        };
        public void Dispose() => App.Dispose();
    }

    private readonly TestApp app;
    private readonly HttpClient browser;
    /// <summary>
    /// xUnit creates a new instance for each test, but the fixture and its app are shared by the
    /// whole class.
    /// </summary>
    public SpotifyTests(Fixture fixture)
    {
        app = fixture.App;
        // The phone's browser, sent back by Spotify to the configured callback address.
        browser = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("http://127.0.0.1:5045") });
    }

    [Fact]
    public async Task SpotifyOwnerConnectsThroughSpotifySignInAndDisconnects()
    {
        var paired = await app.PairAsync();
        // A newly paired room starts disconnected and becomes authorization_pending as soon as
        // sign-in begins.
        Assert.Equal("disconnected", await Status(paired));
        var state = await Authorize(paired);
        Assert.Equal("authorization_pending", await Status(paired));

        using var back = await browser.GetAsync($"/api/music/spotify/callback?state={state}&code={Code()}");
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        // The callback redirects to the web remote, with the server's own base address escaped
        // into the query and the result in the fragment.
        Assert.Equal("https://remote.lansaza.example/?base=http%3A%2F%2F127.0.0.1%3A5045#spotify=connected", back.Headers.Location?.OriginalString);
        Assert.Equal("connected", await Status(paired));

        var (status, body) = await Send(paired.Remote, "/api/music/spotify/disconnect", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("disconnected", body.GetProperty("data").GetProperty("status").GetString());
    }

    [Fact]
    public async Task SpotifySignInRefusesDeniedMisaddressedAndReplayedReturns()
    {
        var paired = await app.PairAsync();
        var state = await Authorize(paired);
        // A denial returned by Spotify is a BadRequest and leaves the account authorization_failed
        // until the next authorize.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync($"/api/music/spotify/callback?state={state}&error=access_denied")).StatusCode);
        Assert.Equal("authorization_failed", await Status(paired));

        state = await Authorize(paired);
        // The default client's host differs from the configured callback, so a valid state is
        // refused there; that refusal does not use up the state, because the browser then succeeds
        // with it.
        using (var wrongAddress = await app.CreateClient(new() { AllowAutoRedirect = false }).GetAsync($"/api/music/spotify/callback?state={state}&code={Code()}"))
            Assert.Equal(HttpStatusCode.BadRequest, wrongAddress.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await browser.GetAsync($"/api/music/spotify/callback?state={state}&code={Code()}")).StatusCode);
        // Replaying the used state with a new code is refused, and the account stays connected.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync($"/api/music/spotify/callback?state={state}&code={Code()}")).StatusCode);
        Assert.Equal("connected", await Status(paired));

        // Authorize fails when the remote origin header names an origin the server does not
        // accept.
        var origin = new HttpRequestMessage(HttpMethod.Post, "/api/music/spotify/authorize") { Headers = { { "X-LansaZa-Remote-Origin", "https://elsewhere.example" } } };
        Assert.Equal(HttpStatusCode.BadRequest, (await paired.Remote.SendAsync(origin)).StatusCode);
    }

    [Fact]
    public async Task SpotifyDisplayGetsItsTokenAndStartsAndTransfersPlayback()
    {
        var paired = await app.PairAsync();
        await Connect(paired);
        var display = LoopbackDisplay(paired);
        // The absolute loopback URL makes the host loopback as well as the caller address.
        var (status, token) = await Send(display, "http://127.0.0.1/api/music/spotify/token", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.StartsWith("BQ", token.GetProperty("data").GetProperty("accessToken").GetString());
        // The returned expiry must lie more than fifty minutes ahead of now.
        Assert.True(token.GetProperty("data").GetProperty("expiresAtMs").GetInt64() > DateTimeOffset.UtcNow.AddMinutes(50).ToUnixTimeMilliseconds());

        // Play is tried with a track URI, then without one, then a transfer, all to the same
        // device id.
        Assert.Equal(HttpStatusCode.OK, (await Send(display, "/api/music/spotify/play", new { deviceId = "lansaza-display", uri = "spotify:track:4uLU6hMCjMI75M1A2tKUQC" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(display, "/api/music/spotify/play", new { deviceId = "lansaza-display" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Send(display, "/api/music/spotify/transfer", new { deviceId = "lansaza-display" })).Status);
    }

    [Fact]
    public async Task SpotifyDisplayPlaybackRefusesPlainLanHttpBadRequestsAndDisconnectedAccounts()
    {
        var paired = await app.PairAsync();
        var display = LoopbackDisplay(paired);
        // Before any account is linked, the token request gets Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(display, "http://127.0.0.1/api/music/spotify/token", new { })).Status);
        await Connect(paired);
        // The ordinary display client, which is not on loopback, is refused the token with
        // Forbidden even after the account is linked.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(paired.Display, "/api/music/spotify/token", new { })).Status);
        // An artist URI is refused here while the track URI above succeeds, and a device id
        // containing spaces and punctuation is refused too.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(display, "/api/music/spotify/play", new { deviceId = "lansaza-display", uri = "spotify:artist:4uLU6hMCjMI75M1A2tKUQC" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(display, "/api/music/spotify/play", new { deviceId = "not a device!" })).Status);
        var stranger = app.Client("127.0.0.1");
        stranger.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", paired.DisplayId);
        stranger.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", "wrong-secret");
        // A loopback caller that sends the right display id with the wrong secret gets
        // Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(stranger, "/api/music/spotify/play", new { deviceId = "lansaza-display" })).Status);

        await Send(paired.Remote, "/api/music/spotify/disconnect", new { });
        // After the owner disconnects, playback requests get Conflict again.
        Assert.Equal(HttpStatusCode.Conflict, (await Send(display, "/api/music/spotify/play", new { deviceId = "lansaza-display" })).Status);
    }

    /// <summary>Spotify hands out a new authorization code on every sign-in, and each is good once.</summary>
    private static string Code() => "code-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Reads data.status from the owner's account endpoint.
    /// </summary>
    private static async Task<string> Status(Paired paired) =>
        (await Send(paired.Remote, "/api/music/spotify/account")).Body.GetProperty("data").GetProperty("status").GetString()!;

    /// <summary>Starts sign-in from the owner's Remote and returns the state Spotify will hand back.</summary>
    private static async Task<string> Authorize(Paired paired)
    {
        var (status, body) = await Send(paired.Remote, "/api/music/spotify/authorize", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        var url = new Uri(body.GetProperty("data").GetProperty("url").GetString()!);
        Assert.Equal("accounts.spotify.com", url.Host);
        var query = QueryHelpers.ParseQuery(url.Query);
        Assert.Equal(Callback, query["redirect_uri"].ToString());
        Assert.Equal("S256", query["code_challenge_method"].ToString());
        // The state is escaped because callers paste it raw into callback query strings.
        return Uri.EscapeDataString(query["state"].ToString());
    }

    private async Task Connect(Paired paired)
    {
        // Runs the full sign-in in one step and expects the redirect that marks success.
        using var back = await browser.GetAsync($"/api/music/spotify/callback?state={await Authorize(paired)}&code={Code()}");
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
    }

    /// <summary>The display as a browser on the same PC as the server: loopback client and loopback host.</summary>
    private HttpClient LoopbackDisplay(Paired paired)
    {
        var display = app.Client("127.0.0.1");
        // Setting a loopback BaseAddress makes the Host header loopback as well, while app.Client
        // supplies the loopback caller address.
        display.BaseAddress = new Uri("http://127.0.0.1");
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", paired.DisplayId);
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", paired.Secret);
        return display;
    }
}
