/*
 * Adds screen plans to the API. A middleware gate rejects API calls from displays whose paid slot
 * is inactive, and the /api/screen-plan endpoint group creates plans, shows accounts, removes
 * screens and drives Stripe checkout, portal, refresh and webhooks. AddScreenPlans registers the
 * store that MapScreenPlans resolves, and when the store is not enabled neither the gate nor any
 * endpoint is mapped. Account endpoints identify the caller by the X-LansaZa-Account header
 * through Account. Group responses pass through a filter that sets no-store, requires HTTPS or
 * loopback, caps the body size and turns known exceptions into the JSON error envelope.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace LansaZa.Api.Services;

public static class ScreenPlanEndpoints
{
    /// <summary>
    /// The store and billing are singletons, so plan state is shared by all requests. The named
    /// client targets Stripe's v1 API with a 12-second timeout, and because redirects are disabled
    /// a 3xx response is returned as-is instead of being followed.
    /// </summary>
    public static void AddScreenPlans(this IServiceCollection services)
    {
        services.AddSingleton<ScreenPlanStore>();
        services.AddSingleton<ScreenPlanBilling>();
        services
            .AddHttpClient("lansaza-stripe", client =>
            {
                client.BaseAddress = new Uri("https://api.stripe.com/v1/");
                client.Timeout = TimeSpan.FromSeconds(12);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
    }

    /// <summary>
    /// accessMode is used only by the token IP check in /create.
    /// </summary>
    public static void MapScreenPlans(this WebApplication app, string accessMode)
    {
        var plans = app.Services.GetRequiredService<ScreenPlanStore>();
        if (!plans.Enabled) return;

        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path;
            // Anything outside /api, the plan endpoints themselves and these exit or reset routes
            // stay reachable even for a display whose slot is inactive.
            if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/screen-plan")
                || path == "/api/display/secret" || path == "/api/display/logout"
                || path == "/api/pair/disconnect" || path == "/api/remotes/leave"
                || path == "/api/private-photos/clear")
            {
                await next();
                return;
            }

            var registry = ctx.RequestServices.GetRequiredService<DisplayRegistry>();
            var token = RemoteAuthorization.GetToken(ctx);
            string? id = null;
            // The token from RemoteAuthorization is tried first. Headers are tried only if that
            // fails and the display-id header is present. If neither identifies a display, id
            // stays null and the request passes, so only requests tied to a display can be
            // refused.
            if (!string.IsNullOrEmpty(token) && registry.TryGetByToken(token, out var fromToken, out _))
                id = fromToken;
            else if (ctx.Request.Headers.ContainsKey("X-LansaZa-DisplayId") &&
                     ApiHelpers.TryGetDisplayFromHeaders(ctx, registry, out var fromHeaders, out _, out _))
                id = fromHeaders;
            if (id is not null && !plans.Allows(id))
            {
                // no-store keeps the 402 out of caches, so a refusal is not replayed after the
                // slot becomes active again.
                ctx.Response.Headers.CacheControl = "no-store";
                await Error(402, "This screen's paid slot is inactive. Manage screens from your Remote.").ExecuteAsync(ctx);
                return;
            }

            await next();
        });

        var group = app.MapGroup("/api/screen-plan")
            .AddEndpointFilter(async (context, next) =>
            {
                var ctx = context.HttpContext;
                ctx.Response.Headers.CacheControl = "no-store";
                // Loopback clients are accepted over plain HTTP, and every other client needs
                // HTTPS.
                if (!ctx.Request.IsHttps && !IsLoopback(ctx))
                    return Error(403, "Screen plans require HTTPS.");
                var limit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // Sets a 128 KiB (131072-byte) cap when the server still allows it. If the feature
                // is read-only, the existing limit stays.
                if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = 128 * 1024;
                // A TaskCanceledException becomes 503 only when the client did not abort, as with
                // the billing client's timeout. A client abort propagates.
                try { return await next(context); }
                catch (ScreenPlanException ex) { return Error(ex.Status, ex.Message); }
                catch (JsonException) { return Error(400, "Invalid screen plan request."); }
                catch (HttpRequestException) { return Error(503, "The billing service could not respond. Try again."); }
                catch (TaskCanceledException) when (!ctx.RequestAborted.IsCancellationRequested)
                {
                    return Error(503, "The billing service timed out. Try again.");
                }
            });

        // preview is reported as true only to loopback callers, which matches the loopback check
        // on /preview.
        group.MapGet("/config", (HttpContext ctx, ScreenPlanBilling billing) =>
            Ok(new
            {
                billing.Configured,
                preview = plans.Preview && IsLoopback(ctx),
                freeScreens = ScreenPlanStore.FreeScreens,
                maximumScreens = 2,
                includesFirstExtraScreen = false,
                extraScreenMonthlyAmountCents = ScreenPlanStore.ExtraScreenPrice,
                freeScreenMonths = 9,
                currency = "USD"
            }));

        // Checks run in order: the X-LansaZa-Token header must map to a display (401), the IP rule
        // for accessMode must allow it (its result is returned unchanged), and the token must be
        // the pairing owner's (403).
        group.MapPost("/create", (HttpContext ctx, DisplayRegistry registry) =>
        {
            var token = ctx.Request.Headers["X-LansaZa-Token"].ToString();
            if (!registry.TryGetByToken(token, out var displayId, out var display))
                return Error(401, "Pair a principal Remote before creating a plan.");
            var limited = RemoteAuthorization.EnforceTokenIp(
                accessMode,
                display!,
                RemoteAuthorization.GetClientIpKey(ctx),
                token);
            if (limited is not null) return limited;
            if (!display!.Pairing.IsOwner(token)) return Error(403, "Only the principal can register this screen.");
            // The store receives a callback that re-checks ownership with the same token. A null
            // result is reported as 409.
            if (plans.Create(display.DisplayId, display.Presence.Name,
                    () => display.Pairing.IsOwner(token)) is not {} created)
                return Error(409, "This Display already belongs to a plan. Use the plan's recovery key.");
            // The anonymous member keeps the tuple element's name, so it is serialized as Item2.
            return Ok(new { created.Item2, account = Describe(created.Account) });
        });

        group.MapGet("/account", (HttpContext ctx) =>
            Account(ctx, plans) is { } account ? Ok(Describe(account)) : Error(401, "Enter your screen plan recovery key."));

        group.MapPost("/screens/{id}/remove", (HttpContext ctx, string id, DisplayRegistry registry, GalleryService galleries) =>
        {
            if (Account(ctx, plans) is not { } account)
                return Error(401, "Enter your screen plan recovery key.");
            // Remove receives a wipe callback and returns false for a screen outside the account,
            // which gives 404. The callback does nothing if the registry has no such display.
            if (!plans.Remove(account.Id, id, () =>
                {
                    if (!registry.TryGetExisting(id, out var display)) return;
                    // Within one state update, pairing, batches, private photos, images, music,
                    // drawing and the gallery are cleared. The state is then replaced with idle
                    // mode, recording the command and one timestamp in both time fields.
                    display.State.Update(_ =>
                    {
                        display.Pairing.Reset();
                        display.Batches.Cancel();
                        display.PrivatePhotos.Close(null);
                        display.Images.ClearAll();
                        display.MusicFiles.ClearAll();
                        display.Drawing.Reset();
                        galleries.Clear(id);
                        var at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        return new Models.DisplayState
                        {
                            Mode = "idle",
                            LastCommand = new Models.LastCommand("plan.screen.remove", at),
                            UpdatedAtMs = at, LastUpdatedAt = at
                        };
                    });
                }))
                return Error(404, "This screen is outside your plan.");
            // The account is re-read so the response shows the list after removal.
            return Ok(Describe(plans.Get(account.Id)));
        });
        group.MapPost("/checkout", async (HttpContext ctx, ScreenPlanBilling billing) =>
        {
            if (Account(ctx, plans) is not { } account) return Error(401, "Enter your screen plan recovery key.");
            if (!billing.Configured) return Error(503, "Paid checkout is awaiting billing setup.");
            // Malformed JSON throws JsonException, which the filter turns into 400. A null body or
            // a count outside 1 to MaxPaidScreens is also rejected with 400.
            var request = await ctx.Request.ReadFromJsonAsync<Quantity>(ctx.RequestAborted);
            if (request is not { ExtraScreens: >= 1 and <= ScreenPlanStore.MaxPaidScreens })
                return Error(400, "Choose a supported number of extra screens.");
            var url = await billing.Checkout(account.Id, request.ExtraScreens, ctx.RequestAborted);
            return Ok(new { url });
        });
        group.MapPost("/portal", async (HttpContext ctx, ScreenPlanBilling billing) =>
        {
            if (Account(ctx, plans) is not { } account) return Error(401, "Enter your screen plan recovery key.");
            if (!billing.Configured) return Error(503, "Subscription management is awaiting billing setup.");
            var url = await billing.Portal(account, ctx.RequestAborted);
            return Ok(new { url });
        });
        group.MapPost("/refresh", async (HttpContext ctx, ScreenPlanBilling billing) =>
        {
            if (Account(ctx, plans) is not { } account) return Error(401, "Enter your screen plan recovery key.");
            // Without billing configured, this skips the Stripe refresh and returns the stored
            // account unchanged.
            if (billing.Configured) await billing.Refresh(account.Id, ctx.RequestAborted);
            return Ok(Describe(plans.Get(account.Id)));
        });
        group.MapPost("/stripe-webhook", async (HttpContext ctx, ScreenPlanBilling billing) =>
        {
            if (!billing.Configured) return Error(404, "Billing is unavailable.");
            // The raw bytes are buffered because the signature is checked against the exact body
            // before any JSON parsing. The 128 KiB cap from the filter still applies.
            using var raw = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(raw, ctx.RequestAborted);
            var body = raw.ToArray();
            if (!billing.VerifyWebhook(ctx.Request.Headers["Stripe-Signature"].ToString(), body))
                return Error(400, "Invalid Stripe signature.");
            using var document = JsonDocument.Parse(body);
            // Success returns 204 with no envelope.
            await billing.HandleWebhook(document.RootElement, ctx.RequestAborted);
            return Results.NoContent();
        });

        // /preview exists only when the store's preview flag is set, and it still answers 404 to
        // callers that are not loopback.
        if (plans.Preview)
        {
            group.MapPost("/preview", async (HttpContext ctx) =>
            {
                if (!IsLoopback(ctx)) return Error(404, "Unavailable.");
                if (Account(ctx, plans) is not { } account) return Error(401, "Enter your screen plan recovery key.");
                var request = await ctx.Request.ReadFromJsonAsync<Quantity>(ctx.RequestAborted);
                if (request is not { ExtraScreens: >= 0 and <= ScreenPlanStore.MaxPaidScreens })
                    return Error(400, "Invalid test screen count.");
                // Zero extra screens clears the expiry to 0. Otherwise the expiry is one day ahead
                // in Unix seconds, so a request at t gives t + 86400.
                var until = request.ExtraScreens == 0 ? 0 :
                    DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
                // The record copy replaces only Paid and PaidUntil.
                var updated = plans.Update(account.Id, current => current with
                {
                    Paid = request.ExtraScreens, PaidUntil = until
                });
                return Ok(Describe(updated!));
            });
        }
    }

    /// <summary>
    /// A missing header becomes an empty string, and Authenticate decides what that yields.
    /// </summary>
    internal static ScreenPlanStore.Account? Account(HttpContext ctx, ScreenPlanStore plans) =>
        plans.Authenticate(ctx.Request.Headers["X-LansaZa-Account"].ToString());
    /// <summary>
    /// This is false when no client IP key can be obtained.
    /// </summary>
    internal static bool IsLoopback(HttpContext ctx) => RemoteAuthorization.GetClientIpKey(ctx) is { } ip && IPAddress.IsLoopback(ip);

    private static object Describe(ScreenPlanStore.Account account)
    {
        // free is limit minus one. Screens keep their stored order, and only the first limit are
        // active, so limit 2 with three screens marks indices 0 and 1 active and index 2 inactive.
        var limit = ScreenPlanStore.Limit(account);
        // hasBilling is true as soon as a Customer value is set.
        return new { account.Id, limit, free = limit - 1, hasBilling = account.Customer != null,
            screens = account.Screens.Select((screen, index) => new
            {
                screen.Id, screen.Name, active = index < limit
            }).ToArray() };
    }

    /// <summary>
    /// Every success uses the { ok: true, data } envelope, which clients can tell apart from errors
    /// by ok.
    /// </summary>
    private static IResult Ok(object data) => Results.Json(new { ok = true, data });
    /// <summary>
    /// Errors carry the given HTTP status together with { ok: false, error }.
    /// </summary>
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);

    /// <summary>
    /// Bound from the JSON body for /checkout and /preview, which apply their own ranges.
    /// </summary>
    private sealed record Quantity(int ExtraScreens);
}
