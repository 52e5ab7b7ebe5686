/*
 * Drives the remotes API over HTTP against a shared test application. It checks how a paired owner
 * phone invites, admits and manages one guest phone, hands off its session, renames the screen and
 * finds displays. Each test pairs a fresh display, then uses clients from app.Client so the server
 * sees a different caller address per client. A guest is just a client that carries the token
 * returned by join in the X-LansaZa-Token header. Small helpers post JSON, read bodies and fetch
 * the caller's session, and AddGuest chains invite then join so a test can start from a full
 * two-remote room.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LansaZa.Api.Services;
using Microsoft.Extensions.DependencyInjection;

namespace LansaZa.Api.Tests;

/// <summary>Second remotes, ownership, renaming, same-phone handoff and discovery (default "router" mode).</summary>
public sealed class RemoteTests : IClassFixture<TestAppFixture>
{
    /// <summary>
    /// Shared by every test in the class through the class fixture, so each test pairs its own
    /// display instead of relying on state left by another test.
    /// </summary>
    private readonly TestApp app;
    public RemoteTests(TestAppFixture fixture) => app = fixture.App;

    /// <summary>
    /// Sends an empty JSON object when no body is given, so endpoints that bind a body still
    /// receive valid JSON.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string url, object? body = null) =>
        client.PostAsJsonAsync(url, body ?? new { });

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Unwraps the data envelope of the session reply; for a client without a valid token
    /// GetFromJsonAsync throws on the failure status, so tests that expect a refusal call GetAsync
    /// instead.
    /// </summary>
    private static async Task<JsonElement> Session(HttpClient remote) =>
        (await remote.GetFromJsonAsync<JsonElement>("/api/remotes/session")).GetProperty("data");

    /// <summary>
    /// Joins from a private LAN address by default; the ip argument lets a test join from a public
    /// address or from a second phone, and a null label is sent as JSON null.
    /// </summary>
    private async Task<HttpResponseMessage> Join(string invite, string ip = "192.168.1.30", string? label = null) =>
        await Post(app.Client(ip), "/api/remotes/join", new { inviteCode = invite, label });

    /// <summary>The owner invites and a second phone joins with the invitation; returns the guest's client.</summary>
    private async Task<HttpClient> AddGuest(Paired paired, string label = "Guest phone")
    {
        // Only the owner may create an invitation, so the invite is posted from paired.Remote; the
        // reply is assumed to carry a code.
        var invite = (await Json(await Post(paired.Remote, "/api/remotes/invite"))).GetProperty("data").GetProperty("inviteCode").GetString()!;
        var joined = await Json(await Join(invite, label: label));
        // Uses the same address that Join uses by default, so the guest's later requests come from
        // the phone that joined.
        var guest = app.Client("192.168.1.30");
        guest.DefaultRequestHeaders.Add("X-LansaZa-Token", joined.GetProperty("token").GetString());
        return guest;
    }

    [Fact]
    public async Task RemoteSessionShowsTheOwnersRoom()
    {
        // A freshly paired room holds the owner alone: one of two slots used, invitations allowed,
        // none outstanding and no guest.
        var paired = await app.PairAsync();
        var session = await Session(paired.Remote);
        Assert.Equal(paired.DisplayId, session.GetProperty("displayId").GetString());
        Assert.Equal("owner", session.GetProperty("role").GetString());
        Assert.Equal(2, session.GetProperty("maxRemotes").GetInt32());
        Assert.Equal(1, session.GetProperty("connectedRemotes").GetInt32());
        Assert.True(session.GetProperty("canInvite").GetBoolean());
        Assert.False(session.GetProperty("inviteActive").GetBoolean());
        Assert.Equal(JsonValueKind.Null, session.GetProperty("guest").ValueKind);
        // A client with no token is refused, so the session endpoint needs a remote token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client().GetAsync("/api/remotes/session")).StatusCode);
    }

    [Fact]
    public async Task RemoteInviteRevokeAndJoinAddsAGuest()
    {
        var paired = await app.PairAsync();
        // The display can also create an invitation; it comes back under invite with an invite_
        // prefix, not under inviteCode.
        var fromDisplay = await Post(paired.Display, "/api/display/remote-invite");
        Assert.Equal(HttpStatusCode.OK, fromDisplay.StatusCode);
        Assert.StartsWith("invite_", (await Json(fromDisplay)).GetProperty("data").GetProperty("invite").GetString());

        var invite = (await Json(await Post(paired.Remote, "/api/remotes/invite"))).GetProperty("data");
        // The lifetime is checked only as a range of one to 300 seconds, so a change to the exact
        // lifetime does not break the test.
        Assert.InRange(invite.GetProperty("expiresInSeconds").GetInt64(), 1, 300);
        Assert.True((await Session(paired.Remote)).GetProperty("inviteExpiresAtMs").GetInt64() > 0);
        Assert.True((await Session(paired.Remote)).GetProperty("inviteActive").GetBoolean());
        // Revoking clears both the expiry and the active flag, and the reply carries the updated
        // session.
        var revoked = await Json(await Post(paired.Remote, "/api/remotes/invite/revoke"));
        Assert.Equal(JsonValueKind.Null, revoked.GetProperty("data").GetProperty("session").GetProperty("inviteExpiresAtMs").ValueKind);
        Assert.False(revoked.GetProperty("data").GetProperty("session").GetProperty("inviteActive").GetBoolean());

        // A new invitation after the revoke is allowed, since the slot is still free.
        var code = (await Json(await Post(paired.Remote, "/api/remotes/invite"))).GetProperty("data").GetProperty("inviteCode").GetString()!;
        var joined = await Join(code, label: "Kitchen phone");
        Assert.Equal(HttpStatusCode.OK, joined.StatusCode);
        var body = await Json(joined);
        Assert.Equal("guest", body.GetProperty("role").GetString());
        Assert.Equal(paired.DisplayId, body.GetProperty("displayId").GetString());

        var guest = app.Client("192.168.1.30");
        guest.DefaultRequestHeaders.Add("X-LansaZa-Token", body.GetProperty("token").GetString());
        Assert.Equal("guest", (await Session(guest)).GetProperty("role").GetString());
        var owner = await Session(paired.Remote);
        // After the join both slots are taken, so the owner can no longer invite.
        Assert.Equal(2, owner.GetProperty("connectedRemotes").GetInt32());
        Assert.Equal("Kitchen phone", owner.GetProperty("guest").GetProperty("label").GetString());
        Assert.False(owner.GetProperty("canInvite").GetBoolean());
    }

    [Fact]
    public async Task RemoteInvitesAreRefusedWhenRevokedExpiredUsedOffNetworkOrTheScreenIsFull()
    {
        var paired = await app.PairAsync();
        // Local helper that creates a fresh owner invitation; it is called once for each way an
        // invitation can be refused.
        async Task<string> Invite() => (await Json(await Post(paired.Remote, "/api/remotes/invite"))).GetProperty("data").GetProperty("inviteCode").GetString()!;

        var revoked = await Invite();
        await Post(paired.Remote, "/api/remotes/invite/revoke");
        Assert.Equal(HttpStatusCode.NotFound, (await Join(revoked)).StatusCode);

        var expired = await Invite();
        var state = app.Services.GetRequiredService<DisplayRegistry>().Pairing.GetOrCreate(paired.DisplayId);
        // Moves the expiry one millisecond into the past directly in the registry's pairing state,
        // holding the state's Gate lock, so the code expires without waiting.
        lock (state.Gate) state.InviteExpiresAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
        Assert.Equal(HttpStatusCode.NotFound, (await Join(expired)).StatusCode);
        // A made-up code of 48 letters after the prefix gets BadRequest, a different status from
        // the revoked and expired codes, which get NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await Join("invite_" + new string('A', 48))).StatusCode);

        var invite = await Invite();
        // The display sits behind a private LAN; a phone on a public address may not join it.
        Assert.Equal(HttpStatusCode.Forbidden, (await Join(invite, ip: "203.0.113.9")).StatusCode);
        // The join from the LAN succeeds and uses up the invitation, so the same code sent from
        // another LAN phone is NotFound.
        var joined = await Json(await Join(invite));
        Assert.Equal(HttpStatusCode.NotFound, (await Join(invite, ip: "192.168.1.31")).StatusCode);

        var guest = app.Client("192.168.1.30");
        guest.DefaultRequestHeaders.Add("X-LansaZa-Token", joined.GetProperty("token").GetString());
        // A guest may neither create nor revoke invitations.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(guest, "/api/remotes/invite")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(guest, "/api/remotes/invite/revoke")).StatusCode);
        // A third remote has no free slot, whoever asks for the invitation.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Remote, "/api/remotes/invite")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Display, "/api/display/remote-invite")).StatusCode);
        // None of the refused attempts changed the room, so it still counts two remotes.
        Assert.Equal(2, (await Session(paired.Remote)).GetProperty("connectedRemotes").GetInt32());
    }

    [Fact]
    public async Task RemoteOwnerRemovesTheGuestAndAGuestLeaves()
    {
        var paired = await app.PairAsync();
        var guest = await AddGuest(paired);
        // Removing the guest invalidates its token at once, so the guest's next session request is
        // Unauthorized.
        var revoked = await Json(await Post(paired.Remote, "/api/remotes/guest/revoke"));
        var session = revoked.GetProperty("data").GetProperty("session");
        Assert.Equal(JsonValueKind.Null, session.GetProperty("guest").ValueKind);
        Assert.Equal(1, session.GetProperty("connectedRemotes").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, (await guest.GetAsync("/api/remotes/session")).StatusCode);

        var second = await AddGuest(paired);
        // A guest can leave by itself, but the owner gets Conflict when it tries to leave, so the
        // room keeps its owner.
        Assert.Equal(HttpStatusCode.OK, (await Post(second, "/api/remotes/leave")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("/api/remotes/session")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Remote, "/api/remotes/leave")).StatusCode);
        Assert.Equal(1, (await Session(paired.Remote)).GetProperty("connectedRemotes").GetInt32());
    }

    [Fact]
    public async Task RemoteOwnershipTransfersAndTheDisplayApprovesATakeover()
    {
        var paired = await app.PairAsync();
        var guest = await AddGuest(paired);
        var guestId = (await Session(guest)).GetProperty("id").GetString();
        // Transfer names the receiver by the member id from its own session; the reply already
        // shows the former owner as a guest.
        var transferred = await Json(await Post(paired.Remote, "/api/remotes/ownership/transfer", new { memberId = guestId }));
        Assert.Equal("guest", transferred.GetProperty("data").GetProperty("session").GetProperty("role").GetString());
        Assert.Equal("owner", (await Session(guest)).GetProperty("role").GetString());

        // The former owner, now a guest, asks for ownership back. The request shows up in the
        // display's state under pair.takeover with the same id, and the display approves it by
        // that id.
        var requested = await Json(await Post(paired.Remote, "/api/remotes/ownership/request"));
        var takeover = requested.GetProperty("data").GetProperty("session").GetProperty("takeover");
        var requestId = (await paired.Display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state").GetProperty("pair").GetProperty("takeover").GetProperty("id").GetString();
        Assert.Equal(takeover.GetProperty("id").GetString(), requestId);
        Assert.Equal(HttpStatusCode.OK, (await Post(paired.Display, "/api/display/ownership", new { requestId, approve = true })).StatusCode);
        // Approval swaps the roles back.
        Assert.Equal("owner", (await Session(paired.Remote)).GetProperty("role").GetString());
        Assert.Equal("guest", (await Session(guest)).GetProperty("role").GetString());
    }

    [Fact]
    public async Task RemoteTakeoverIsOnlyForTheGuestAndEndsOnDenialOrCancel()
    {
        var paired = await app.PairAsync();
        var guest = await AddGuest(paired);
        var ownerId = (await Session(paired.Remote)).GetProperty("id").GetString();
        // The owner cannot request a takeover, and a guest cannot transfer ownership; both get
        // Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(paired.Remote, "/api/remotes/ownership/request")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(guest, "/api/remotes/ownership/transfer", new { memberId = ownerId })).StatusCode);

        async Task<string> Request() => (await Json(await Post(guest, "/api/remotes/ownership/request")))
            .GetProperty("data").GetProperty("session").GetProperty("takeover").GetProperty("id").GetString()!;
        var denied = await Request();
        Assert.Equal(HttpStatusCode.OK, (await Post(paired.Display, "/api/display/ownership", new { requestId = denied, approve = false })).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await Session(guest)).GetProperty("takeover").ValueKind);
        // An answered request no longer exists, so approving it later gets Conflict and cannot
        // change the owner.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Display, "/api/display/ownership", new { requestId = denied, approve = true })).StatusCode);

        var cancelled = await Request();
        // The cancel is posted here by the owner's remote, and it clears the pending takeover for
        // everyone.
        var afterCancel = await Json(await Post(paired.Remote, "/api/remotes/ownership/cancel"));
        Assert.Equal(JsonValueKind.Null, afterCancel.GetProperty("data").GetProperty("session").GetProperty("takeover").ValueKind);
        Assert.Equal(HttpStatusCode.Conflict, (await Post(paired.Display, "/api/display/ownership", new { requestId = cancelled, approve = true })).StatusCode);

        // After the denial and the cancel, neither request changed the roles.
        Assert.Equal("owner", (await Session(paired.Remote)).GetProperty("role").GetString());
        Assert.Equal("guest", (await Session(guest)).GetProperty("role").GetString());
    }

    [Fact]
    public async Task RemoteOwnerRenamesTheScreen()
    {
        var paired = await app.PairAsync();
        // The name is trimmed of surrounding spaces before it is stored and shown on the display.
        var renamed = await Json(await Post(paired.Remote, "/api/remotes/screen-name", new { name = "  Living room " }));
        Assert.Equal("Living room", renamed.GetProperty("data").GetProperty("name").GetString());
        var state = await paired.Display.GetFromJsonAsync<JsonElement>("/api/state");
        Assert.Equal("Living room", state.GetProperty("state").GetProperty("screenName").GetString());
        // A name containing a control character is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(paired.Remote, "/api/remotes/screen-name", new { name = "a\u0007b" })).StatusCode);
    }

    [Fact]
    public async Task RemoteHandoffLinkOpensTheSameRemoteOnce()
    {
        var paired = await app.PairAsync();
        // A handoff code is tied to this display and to a target, here the app.
        var created = (await Json(await Post(paired.Remote, "/api/remotes/handoff", new { target = "app" }))).GetProperty("data");
        var code = created.GetProperty("code").GetString();
        Assert.Equal(paired.DisplayId, created.GetProperty("displayId").GetString());

        // The phone redeeming the code is a new client with no token, so the code alone must
        // restore the remote.
        var phone = app.Client();
        // A link made for the app does not open the Web Remote, and that attempt does not spend it.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(phone, "/api/remotes/handoff/redeem", new { displayId = paired.DisplayId, code, target = "web" })).StatusCode);
        var redeemed = await Json(await Post(phone, "/api/remotes/handoff/redeem", new { displayId = paired.DisplayId, code, target = "app" }));
        // Redeeming returns the owner's existing token, not a new one; the second redeem is
        // NotFound, so a code works only once.
        Assert.Equal(paired.Token, redeemed.GetProperty("data").GetProperty("token").GetString());
        Assert.Equal("owner", redeemed.GetProperty("data").GetProperty("role").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Post(phone, "/api/remotes/handoff/redeem", new { displayId = paired.DisplayId, code, target = "app" })).StatusCode);
    }

    [Fact]
    public async Task RemoteDiscoveryListsScreensBehindTheSameRouter()
    {
        // Router mode: a phone finds the screens that share its public address, and nothing else.
        var paired = await app.PairAsync("203.0.113.7");
        // Appending the display id keeps the name unique, because other tests share the app and
        // may register screens too.
        var name = "Hall frame " + paired.DisplayId;
        var presence = await Json(await Post(paired.Display, "/api/display/presence", new { name, platform = "web", phoneAudioSupported = true, width = 1920, height = 1080 }));
        Assert.Equal(name, presence.GetProperty("name").GetString());

        var nearby = await app.Client("203.0.113.7").GetFromJsonAsync<JsonElement>("/api/displays/nearby");
        Assert.Equal("router", nearby.GetProperty("scope").GetString());
        var found = Assert.Single(nearby.GetProperty("displays").EnumerateArray(), display => display.GetProperty("name").GetString() == name);
        Assert.True(found.GetProperty("paired").GetBoolean());
        // A display that reports phoneAudioSupported as true is listed as requires-activation, not
        // as plainly available.
        Assert.Equal("requires-activation", found.GetProperty("capabilities").GetProperty("phoneAudio").GetString());

        var elsewhere = await app.Client("198.51.100.4").GetFromJsonAsync<JsonElement>("/api/displays/nearby");
        Assert.DoesNotContain(elsewhere.GetProperty("displays").EnumerateArray(), display => display.GetProperty("name").GetString() == name);
        // A caller on a private LAN address is refused discovery outright instead of getting an
        // empty list.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Client("192.168.1.20").GetAsync("/api/displays/nearby")).StatusCode);
    }
}
