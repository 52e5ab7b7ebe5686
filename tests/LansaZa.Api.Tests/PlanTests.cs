using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace LansaZa.Api.Tests;

/// <summary>An app with screen plans on (a temporary LANSAZA_PLAN_ROOT) and the Development-only preview.</summary>
public sealed class PlanAppFixture : IDisposable
{
    /// <summary>
    /// TempRoot only composes a path here, and each fixture instance gets a different one.
    /// </summary>
    internal TestApp App { get; } = new(("LANSAZA_PLAN_ROOT", PlanTests.TempRoot()), ("LANSAZA_PLAN_PREVIEW", "true"));
    public void Dispose() => App.Dispose();
}

/// <summary>
/// Screen plans. Plan routes take plain HTTP only from loopback, so every client here is 127.0.0.1.
/// </summary>
public sealed class PlanTests : IClassFixture<PlanAppFixture>
{
    private const string Loopback = "127.0.0.1";
    private readonly TestApp app;
    public PlanTests(PlanAppFixture fixture) => app = fixture.App;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call names a distinct directory.
    /// </summary>
    internal static string TempRoot() => Path.Combine(Path.GetTempPath(), "lansaza-plan-" + Guid.NewGuid().ToString("N"));

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// A new client per call keeps the account header off clients that other tests use.
    /// </summary>
    private HttpClient Account(string key)
    {
        var client = app.Client(Loopback);
        client.DefaultRequestHeaders.Add("X-LansaZa-Account", key);
        return client;
    }

    /// <summary>Pairs a screen and registers it in a new plan; returns the pairing and the recovery key.</summary>
    private async Task<(Paired Screen, string Key)> CreatePlan()
    {
        // Pairing from loopback lets the plan routes accept this screen's plain HTTP, and its
        // remote then creates the plan with an empty body.
        var screen = await app.PairAsync(Loopback);
        var created = await Json(await screen.Remote.PostAsJsonAsync("/api/screen-plan/create", new { }));
        // The key is the only string in the answer (it goes out under the tuple's name "item2").
        var key = created.GetProperty("data").EnumerateObject().Single(p => p.Value.ValueKind == JsonValueKind.String).Value.GetString()!;
        // Test 309 relies on this prefix when it builds a key of the same shape that no plan
        // issued.
        Assert.StartsWith("SMP1.", key);
        return (screen, key);
    }

    /// <summary>Registers a display and pairs a remote with it by code while signed in to a plan.</summary>
    private async Task<(HttpClient Display, HttpResponseMessage Pairing)> PairIntoPlan(string key)
    {
        var display = app.Client(Loopback);
        // A random suffix makes every display a new one to the server.
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplayId", "display-" + Guid.NewGuid().ToString("N")[..8]);
        var secret = (await display.GetFromJsonAsync<JsonElement>("/api/display/secret")).GetProperty("secret").GetString();
        display.DefaultRequestHeaders.Add("X-LansaZa-DisplaySecret", secret);
        var code = (await display.GetFromJsonAsync<JsonElement>("/api/state")).GetProperty("state").GetProperty("pair").GetProperty("code").GetString();
        // The pairing response is returned unread so callers can check its status before taking a
        // token from it.
        return (display, await Account(key).PostAsJsonAsync("/api/pair", new { code }));
    }

    /// <summary>
    /// With active true this gives the screens within the plan's slots; with false, the ones
    /// refused after a lapse.
    /// </summary>
    private static string[] Screens(JsonElement account, bool active) => account.GetProperty("screens").EnumerateArray()
        .Where(screen => screen.GetProperty("active").GetBoolean() == active).Select(screen => screen.GetProperty("id").GetString()!).ToArray();

    [Fact]
    public async Task PlanRegistersAScreenListsItAndRemovesIt()
    {
        // No Stripe settings are given to this fixture, so configured is false and one screen is
        // free.
        var config = (await app.Client(Loopback).GetFromJsonAsync<JsonElement>("/api/screen-plan/config")).GetProperty("data");
        Assert.Equal(1, config.GetProperty("freeScreens").GetInt32());
        Assert.False(config.GetProperty("configured").GetBoolean());

        var (screen, key) = await CreatePlan();
        var account = (await Account(key).GetFromJsonAsync<JsonElement>("/api/screen-plan/account")).GetProperty("data");
        Assert.Equal(1, account.GetProperty("limit").GetInt32());
        Assert.Equal([screen.DisplayId], Screens(account, active: true));
        // Without the account header the same route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.Client(Loopback).GetAsync("/api/screen-plan/account")).StatusCode);

        var removed = await Account(key).PostAsJsonAsync($"/api/screen-plan/screens/{screen.DisplayId}/remove", new { });
        Assert.Empty((await Json(removed)).GetProperty("data").GetProperty("screens").EnumerateArray());
        // Removing a screen ends its session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await screen.Remote.GetAsync("/api/remotes/session")).StatusCode);
        // Removing the same id again is 404, so removal is not repeatable.
        Assert.Equal(HttpStatusCode.NotFound, (await Account(key).PostAsJsonAsync($"/api/screen-plan/screens/{screen.DisplayId}/remove", new { })).StatusCode);
    }

    [Fact]
    public async Task PlanSlotGateRefusesAScreenPastThePaidSlots()
    {
        var (first, key) = await CreatePlan();
        var plan = Account(key);
        // A well-formed but unknown key is refused with 401 before any slot is counted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PairIntoPlan("SMP1." + Guid.NewGuid().ToString("N") + "." + new string('0', 64))).Pairing.StatusCode);
        // The plan already holds its one free screen, so a second pairing is refused with 402.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await PairIntoPlan(key)).Pairing.StatusCode);

        // One paid extra screen (the Development preview stands in for a subscription) takes a second screen.
        await plan.PostAsJsonAsync("/api/screen-plan/preview", new { extraScreens = 1 });
        var (second, pairing) = await PairIntoPlan(key);
        Assert.Equal(HttpStatusCode.OK, pairing.StatusCode);
        // PairIntoPlan returns only the response, so the second remote's client is built here from
        // its token.
        var secondRemote = app.Client(Loopback);
        secondRemote.DefaultRequestHeaders.Add("X-LansaZa-Token", (await Json(pairing)).GetProperty("token").GetString());
        Assert.Equal(HttpStatusCode.OK, (await secondRemote.GetAsync("/api/remotes/session")).StatusCode);

        // The paid slot lapses: the screen past the free slot is refused, the first keeps working.
        var lapsed = (await Json(await plan.PostAsJsonAsync("/api/screen-plan/preview", new { extraScreens = 0 }))).GetProperty("data");
        // After extraScreens is set to 0 the limit falls back to one, and the later screen is the
        // one listed inactive.
        var secondId = second.DefaultRequestHeaders.GetValues("X-LansaZa-DisplayId").Single();
        Assert.Equal([secondId], Screens(lapsed, active: false));
        // The lapsed display, its session and its commands all answer 402, while the first screen
        // still answers 200.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await second.GetAsync("/api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await secondRemote.GetAsync("/api/remotes/session")).StatusCode);
        Assert.Equal(HttpStatusCode.PaymentRequired, (await secondRemote.PostAsJsonAsync("/api/command", new { type = "display.clear" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await first.Remote.GetAsync("/api/remotes/session")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await first.Display.GetAsync("/api/state")).StatusCode);

        // Taking it out of the plan releases it.
        await plan.PostAsJsonAsync($"/api/screen-plan/screens/{secondId}/remove", new { });
        // Once out of the plan the display is no longer gated and its state is readable again.
        Assert.Equal(HttpStatusCode.OK, (await second.GetAsync("/api/state")).StatusCode);
    }

    [Fact]
    public async Task PlanStripeWebhookNeedsAFreshSignatureAndPreviewIsOffOutsideDevelopment()
    {
        const string secret = "whsec_testsecret";
        // A separate app in Production: the preview route answers 404 there, and the Stripe
        // settings make configured true. It is disposed when the test ends.
        using var billing = new TestApp(("LANSAZA_PLAN_ROOT", TempRoot()), ("LANSAZA_PLAN_PREVIEW", "true"),
            ("LANSAZA_STRIPE_SECRET_KEY", "sk_test_abc123"), ("LANSAZA_STRIPE_SCREEN_PRICE", "price_abc123"),
            ("LANSAZA_STRIPE_WEBHOOK_SECRET", secret), ("LANSAZA_PLAN_RETURN_URL", "https://example.com/plan"))
        { Configure = builder => builder.UseEnvironment("Production") };
        var client = billing.Client(Loopback);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/screen-plan/config")).GetProperty("data").GetProperty("configured").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/screen-plan/preview", new { extraScreens = 1 })).StatusCode);

        // A test-mode event of a type the server ignores: accepted once verified, with no call to Stripe.
        const string body = """{"livemode":false,"type":"ping","data":{"object":{}}}""";
        async Task<HttpStatusCode> Send(long signedAt, string signingSecret = secret)
        {
            // The signature is HMAC-SHA256 keyed by the webhook secret over "timestamp.body", sent
            // in lowercase hex as t=…,v1=… in the Stripe-Signature header.
            var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingSecret), Encoding.UTF8.GetBytes($"{signedAt}.{body}"));
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/screen-plan/stripe-webhook")
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            request.Headers.Add("Stripe-Signature", $"t={signedAt},v1={Convert.ToHexString(mac).ToLowerInvariant()}");
            return (await client.SendAsync(request)).StatusCode;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A correctly signed event of a type the server ignores gets 204.
        Assert.Equal(HttpStatusCode.NoContent, await Send(now));
        // The same body signed with another secret gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(now, "whsec_other"));
        // The signed time must lie within 300 seconds of now, either way.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(now - 400));
        // 400 seconds ahead is as far out of range as 400 seconds behind.
        Assert.Equal(HttpStatusCode.BadRequest, await Send(now + 400));
    }
}
