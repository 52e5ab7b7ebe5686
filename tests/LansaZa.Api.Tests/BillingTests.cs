/*
 * Integration tests for screen-plan billing, run against a dedicated app whose fixture sets a
 * temporary plan root, billing keys, a price, a webhook secret and a return URL through
 * configuration pairs. Each test first builds a plan with PlanAsync: it pairs a display from
 * loopback, creates a plan with the paired remote, and returns a loopback client that carries the
 * returned account key in X-LansaZa-Account. That client then drives the checkout, refresh and
 * portal endpoints through the shared Post helper, whose (status, body) result is read for both
 * status codes and JSON data.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static LansaZa.Api.Tests.Http;

namespace LansaZa.Api.Tests;

/// <summary>Screen-plan billing against the Stripe stand-in, where nothing is ever paid.</summary>
public sealed class BillingTests : IClassFixture<BillingTests.Fixture>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so plans created by one test stay
    /// in the same app while the next test runs.
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory gives each fixture a new, uniquely named plan folder, so plans
        /// from earlier runs are never read back.
        /// </summary>
        internal TestApp App { get; } = new(
            ("LANSAZA_PLAN_ROOT", Directory.CreateTempSubdirectory("lansaza-plans").FullName),
            ("LANSAZA_STRIPE_SECRET_KEY", "sk_test_localstandin"), ("LANSAZA_STRIPE_SCREEN_PRICE", "price_localstandin"),
            ("LANSAZA_STRIPE_WEBHOOK_SECRET", "whsec_localstandin"), ("LANSAZA_PLAN_RETURN_URL", "https://remote.lansaza.example/"))
        {
            // Adds the Startup's Configure step to the app's builder.
            Configure = builder => new LansaZa.StandIns.Startup().Configure(builder)
        };
        public void Dispose() => App.Dispose();
    }

    private readonly TestApp app;
    /// <summary>
    /// Every test reuses the fixture's single app, so each one creates its own plan through
    /// PlanAsync.
    /// </summary>
    public BillingTests(Fixture fixture) => app = fixture.App;

    [Fact]
    public async Task BillingCheckoutOpensStripeAndTheUnpaidAccountKeepsItsFreeSlot()
    {
        var (account, displayId) = await PlanAsync();
        // One extra screen is a quantity the checkout accepts, and the server answers with a
        // hosted checkout link.
        var (status, checkout) = await Post(account, "/api/screen-plan/checkout", new { extraScreens = 1 });
        Assert.Equal(HttpStatusCode.OK, status);
        var url = checkout.GetProperty("data").GetProperty("url").GetString()!;
        Assert.StartsWith("https://checkout.stripe.com/c/pay/", url);
        // The same quantity again reopens the same checkout rather than a second one.
        Assert.Equal(url, (await Post(account, "/api/screen-plan/checkout", new { extraScreens = 1 })).Body.GetProperty("data").GetProperty("url").GetString());

        // Refresh re-reads the plan after the checkout. Nothing has been paid, so the plan must
        // not have grown.
        var (refreshed, plan) = await Post(account, "/api/screen-plan/refresh");
        Assert.Equal(HttpStatusCode.OK, refreshed);
        plan = plan.GetProperty("data");
        // The limit stays at one screen and free reads zero, while hasBilling is already true
        // because opening the checkout attached billing to the account.
        Assert.Equal((1, 0, true), (plan.GetProperty("limit").GetInt32(), plan.GetProperty("free").GetInt32(), plan.GetProperty("hasBilling").GetBoolean()));
        // The one display registered by PlanAsync is still listed and active, so the unpaid
        // account keeps the slot it started with.
        var screen = Assert.Single(plan.GetProperty("screens").EnumerateArray());
        Assert.Equal((displayId, true), (screen.GetProperty("id").GetString(), screen.GetProperty("active").GetBoolean()));

        // The portal answers here only because the checkout above has already attached billing.
        // The other test shows it answers 409 before that.
        var (portal, body) = await Post(account, "/api/screen-plan/portal");
        Assert.Equal(HttpStatusCode.OK, portal);
        Assert.StartsWith("https://billing.stripe.com/", body.GetProperty("data").GetProperty("url").GetString());
    }

    [Fact]
    public async Task BillingRefusesUnknownCallersPlainLanHttpAndQuantitiesItCannotBill()
    {
        var (account, _) = await PlanAsync();
        // A loopback client without the account header is refused as unauthenticated.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(app.Client("127.0.0.1"), "/api/screen-plan/checkout", new { extraScreens = 1 })).Status);
        var lan = app.Client();
        // The same account key sent from the default, non-loopback client is forbidden rather than
        // unauthorized, so the key alone does not open billing from that address.
        lan.DefaultRequestHeaders.Add("X-LansaZa-Account", account.DefaultRequestHeaders.GetValues("X-LansaZa-Account").Single());
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(lan, "/api/screen-plan/checkout", new { extraScreens = 1 })).Status);
        // This must run before any checkout on this account: with no billing attached yet, the
        // portal answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Post(account, "/api/screen-plan/portal")).Status);
        // Zero extra screens and ten extra screens both fall outside the quantities checkout
        // accepts, and each is refused with 400.
        foreach (var extraScreens in new[] { 0, 10 })
            Assert.Equal(HttpStatusCode.BadRequest, (await Post(account, "/api/screen-plan/checkout", new { extraScreens })).Status);

        // This checkout stays open, and it is the reason the next request for a different quantity
        // conflicts.
        Assert.Equal(HttpStatusCode.OK, (await Post(account, "/api/screen-plan/checkout", new { extraScreens = 1 })).Status);
        // While that checkout is open a different quantity is refused.
        var (status, body) = await Post(account, "/api/screen-plan/checkout", new { extraScreens = 2 });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("earlier checkout", body.GetProperty("error").GetString());
    }

    /// <summary>Pairs a display from this PC and registers it in a new plan; returns a client carrying the recovery key.</summary>
    private async Task<(HttpClient Account, string DisplayId)> PlanAsync()
    {
        // Pairing from loopback gives a remote client and the display id that the plan will hold.
        var paired = await app.PairAsync("127.0.0.1");
        var (status, created) = await Post(paired.Remote, "/api/screen-plan/create");
        Assert.Equal(HttpStatusCode.OK, status);
        var account = app.Client("127.0.0.1");
        // The create response's data is a tuple, and its second element is the account key. Every
        // later billing call sends it in this header.
        account.DefaultRequestHeaders.Add("X-LansaZa-Account", created.GetProperty("data").GetProperty("item2").GetString());
        return (account, paired.DisplayId);
    }
}
