/*
 * Registers a token-guarded admin API for artwork rights review that only loopback clients can
 * use, and keeps live displays in step with each change. One endpoint filter runs before every
 * route in the group. It authorizes the caller, caps the body size and turns parsing, validation
 * and provider failures into JSON errors. Each route reads a small JSON body, changes review state
 * through ArtCatalogService, invalidates the affected works and then calls RemoveFromDisplays.
 * That last step stops displays from showing work that lost approval or disappeared from its
 * source.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services.ArtProviders;

public static class ArtReviewEndpoints
{
    public static void MapArtReview(this WebApplication app)
    {
        // The filter wraps every route in the group, and no-store keeps browsers and proxies from
        // caching admin responses.
        var admin = app.MapGroup("/api/art/admin").AddEndpointFilter(async (context, next) =>
        {
            var httpContext = context.HttpContext;
            httpContext.Response.Headers.CacheControl = "no-store";
            // A missing token becomes empty, which fails the 32-character minimum below, so an
            // unconfigured server refuses every caller.
            string serverAuth = app.Configuration["LANSAZA_ART_ADMIN_TOKEN"]
                ?? "";
            string clientAuth =
                httpContext.Request.Headers["X-LansaZa-Art-Admin"].ToString();
            IPAddress? clientAddress = RemoteAuthorization.GetClientIpKey(httpContext);
            // All conditions must hold: a loopback address, a token of at least 32 characters,
            // equal lengths, and a byte comparison whose time does not depend on where the first
            // mismatch falls.
            bool authorized = clientAddress is not null &&
                IPAddress.IsLoopback(clientAddress) &&
                serverAuth.Length >= 32 &&
                clientAuth.Length == serverAuth.Length &&
                CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(serverAuth),
                    Encoding.UTF8.GetBytes(clientAuth));
            if (!authorized)
            {
                return Error(403, "Artwork administration is available only to a configured local operator.");
            }

            // The cap is 131072 bytes, or 128 KiB.
            long maximumBody = 131072;
            var limitFeature = httpContext.Features
                .Get<Microsoft.AspNetCore.Http.Features
                    .IHttpMaxRequestBodySizeFeature>();
            // The feature is read-only once body reading has started, and then only the declared
            // length check below applies.
            if (limitFeature is { IsReadOnly: false })
                limitFeature.MaxRequestBodySize = maximumBody;
            // A request without Content-Length compares as false here, so it is bounded only by
            // the server limit set above.
            if (httpContext.Request.ContentLength > maximumBody)
            {
                return Error(413, "Artwork review request too large.");
            }
            // Handlers signal bad input and provider failures by throwing, and this maps each
            // exception type to a status code.
            try { return await next(context); }
            catch (ArgumentException error) { return Error(400, error.Message); }
            catch (InvalidDataException error)
            { return Error(400, error.Message); }
            catch (JsonException)
            { return Error(400, "Invalid artwork review request."); }
            catch (HttpRequestException)
            {
                return Error(
                    503,
                    "Provider recheck failed. Existing review decisions were preserved.");
            }
            catch (OperationCanceledException)
            {
                return Error(
                    503,
                    "Provider recheck timed out. Existing review decisions were preserved.");
            }
        });

        admin.MapGet("/export", (ArtCatalogService art) => Ok(art.Reviews.Export()));

        admin.MapPost("/decision", async (
            HttpContext ctx, ArtCatalogService art, DisplayRegistry registry) =>
        {
            // A body of JSON null gives a null request, which falls through to the 404 below.
            var request = await ctx.Request.ReadFromJsonAsync<Decision>(cancellationToken: ctx.RequestAborted);
            var work = request is null ? null : art.Reviews.Get(request.Id);
            if (work is null) return Error(404, "Artwork rights record not found.");
            // Only approval is gated on verified rights, and whether attribution-only licences
            // count depends on the provider settings. Other statuses are accepted as sent.
            if (request!.Status == "approved" &&
                !ArtLicensing.Approved(work, art.Providers.AllowAttribution))
            {
                return Error(400, "Supply verified image and artwork rights before approval.");
            }
            art.Reviews.Decide(request.Id, request.Status, request.Reason);
            art.Invalidate(work);
            // Any status other than approved pulls the work off every display at once.
            if (request.Status != "approved")
                RemoveFromDisplays(registry, item => item.Id == request.Id);
            return Ok(new { id = request.Id, status = request.Status });
        });

        admin.MapPost("/recheck", async (
            HttpContext ctx, ArtCatalogService art, DisplayRegistry registry) =>
        {
            var request = await ctx.Request.ReadFromJsonAsync<Recheck>(cancellationToken: ctx.RequestAborted);
            if (request is null) return Error(400, "Artwork ID required.");
            // A null result means the recheck no longer yields the work, so the work is cleared
            // from displays.
            var refreshed = await art.RecheckAsync(request.Id, ctx.RequestAborted);
            if (refreshed is null)
                RemoveFromDisplays(registry, item => item.Id == request.Id);
            return Ok(new { found = refreshed is not null, item = refreshed });
        });

        admin.MapPost("/provider", async (
            HttpContext ctx, ArtCatalogService art, DisplayRegistry registry) =>
        {
            var request = await ctx.Request.ReadFromJsonAsync<Provider>(cancellationToken: ctx.RequestAborted);
            // The id must match a known provider entry. Disabling is allowed even when the
            // provider is not configured, but enabling also needs a configured adapter from Find.
            if (request is null ||
                !art.Providers.Status.Any(provider => provider.Id == request.Id))
            {
                return Error(400, "Unknown art provider.");
            }
            if (request.Enabled && art.Providers.Find(request.Id) is null)
            {
                return Error(400, "Configure the supported adapter, key or reviewed manifest first. Unvalidated sources cannot be enabled here.");
            }
            art.Reviews.SetProvider(request.Id, request.Enabled);
            if (!request.Enabled)
            {
                // Every recorded work from the disabled provider is invalidated, not only the
                // works now on screen.
                foreach (var work in art.Reviews.Records()
                    .Where(work => work.Rights?.Provider == request.Id))
                    art.Invalidate(work);
                RemoveFromDisplays(registry, item => item.Rights?.Provider == request.Id);
            }
            return Ok(new { id = request.Id, enabled = request.Enabled });
        });

        admin.MapPost("/reconcile", async (
            HttpContext ctx, ArtCatalogService art, DisplayRegistry registry) =>
        {
            var request = await ctx.Request.ReadFromJsonAsync<Reconcile>(cancellationToken: ctx.RequestAborted);
            // Only manifest-backed providers can be reconciled, and the type pattern both checks
            // this and binds the provider for the loop.
            if (request is null || art.Providers.Find(request.Provider) is not ReviewedArtProvider provider)
            {
                return Error(400, "Choose a configured reviewed-manifest provider.");
            }
            var removed = new List<ArtWork>();
            var approved = new List<ArtWork>();
            // ToArray snapshots the records before Observe and DecideMany change them. The
            // provider is queried one item at a time, so a failure part-way throws before any
            // review state is written.
            foreach (var previous in art.Reviews.Records()
                .Where(work => work.Rights?.Provider == request.Provider)
                .ToArray())
            {
                var current = await provider.GetAsync(
                    previous.Rights!.ProviderItemId, ctx.RequestAborted);
                if (current is null) removed.Add(previous);
                else approved.Add(current with { Id = previous.Id });
                art.Invalidate(previous);
            }
            art.Reviews.Observe(approved);
            art.Reviews.DecideMany(
                removed.Select(work => work.Id), "quarantined",
                "Not present in the current individually approved source manifest.");
            // Ordinal comparison matches the ids exactly, with no culture or case folding.
            var blocked = removed.Select(work => work.Id).ToHashSet(StringComparer.Ordinal);
            RemoveFromDisplays(registry, work => blocked.Contains(work.Id));
            return Ok(new { approved = approved.Count, removed = removed.Count });
        });

        admin.MapPost("/quarantine", async (
            HttpContext ctx, ArtCatalogService art, DisplayRegistry registry) =>
        {
            var work = await ctx.Request.ReadFromJsonAsync<ArtWork>(cancellationToken: ctx.RequestAborted);
            // The id must be 1 to 220 characters long, and a null id fails because its Length
            // pattern is null.
            if (work is null || work.Id?.Length is null or < 1 or > 220)
                return Error(400, "Candidate artwork required.");
            var existing = art.Reviews.Get(work.Id);
            // The previous record is invalidated before Observe replaces it, so nothing derived
            // from the old data survives.
            if (existing is not null) art.Invalidate(existing);
            art.Reviews.Observe([work]);
            art.Reviews.Decide(work.Id, "quarantined", "Unverified operator import: rights review required.");
            art.Invalidate(work);
            RemoveFromDisplays(registry, item => item.Id == work.Id);
            return Ok(new { id = work.Id, status = "quarantined" });
        });
    }

    private sealed record Decision(string Id, string Status, string? Reason);
    private sealed record Recheck(string Id);
    private sealed record Reconcile(string Provider);
    private sealed record Provider(string Id, bool Enabled);

    /// <summary>
    /// Applies the predicate to each display's art playlist. A read-only check first skips displays
    /// with nothing to remove, and then an Update rebuilds the list and keeps the shown item where
    /// possible.
    /// </summary>
    public static void RemoveFromDisplays(DisplayRegistry registry, Func<ArtWork, bool> remove)
    {
        foreach (var id in registry.GetKnownDisplayIds())
        {
            if (!registry.TryGetExisting(id, out var display)) continue;
            var art = display.State.Get().Art;
            // The predicate is tested again inside Update, because state can change between this
            // read and the update.
            if (art is null || !art.Items.Any(remove)) continue;
            display.State.Update(state =>
            {
                var current = state.Art;
                if (current is null) return state;
                var active = state.Mode == "art";
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The shown item's id is captured before filtering, so playback can resume on the
                // same work after indexes shift.
                var selected = current.Items[current.IndexAt(now)].Id;
                current.Items = current.Items.Where(item => !remove(item)).ToList();
                // Focus views keyed to removed works are dropped so none of them point at a
                // missing item.
                foreach (var key in current.FocusViews.Keys
                    .Where(key => !current.Items.Any(item => item.Id == key))
                    .ToArray())
                    current.FocusViews.Remove(key);
                // An empty playlist clears the art, and the display switches to idle only when art
                // was the active mode.
                if (current.Items.Count == 0)
                {
                    state.Art = null;
                    if (active) state.Mode = "idle";
                }
                else
                {
                    // FindIndex returns -1 when the shown item was removed, which falls back to 0.
                    // For example, with A, B and C showing C, removing A leaves C at index 1.
                    // Removing C instead restarts at A.
                    current.ActiveIndex = Math.Max(
                        0, current.Items.FindIndex(item => item.Id == selected));
                    current.StartedAtMs = now;
                }
                // The revision bump appears only when art mode is active.
                if (active) state.MediaRemovalRevision++;
                state.LastUpdatedAt = now;
                state.UpdatedAtMs = now;
                return state;
            });
        }
    }

    /// <summary>
    /// Both helpers share one envelope: ok is false with an error message here, and true with data
    /// in Ok.
    /// </summary>
    private static IResult Error(int status, string error) =>
        Results.Json(new { ok = false, error }, statusCode: status);
    private static IResult Ok(object data) => Results.Json(new { ok = true, data });
}
