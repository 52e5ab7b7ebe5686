/*
 * Serves two display endpoints: a GET that lists registered screens to a caller whose network
 * position fits the access mode, and a POST through which an authenticated display reports its
 * name, phone audio support and viewport. Both endpoints turn off response caching and return
 * errors as JSON with ok set to false. The POST authenticates from headers through
 * TryAuthenticateDisplay and checks every optional field before touching state. It then writes
 * presence, viewport and last-seen IP in that order.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>
/// One entry of the nearby list; snapshots that are not of this type, null included, are dropped by
/// OfType.
/// </summary>
public sealed record NearbyDisplay(
    string Id,
    string Name,
    bool Paired,
    DisplayCapabilities Capabilities
);

public static class DisplayDiscovery
{
    public static bool CanDiscover(string accessMode, IPAddress? peer)
    {
        return peer is not null &&
            ((accessMode == "lan" && RemoteAuthorization.IsPrivateIp(peer)) ||
             (accessMode == "router" && !RemoteAuthorization.IsPrivateIp(peer)));
    }

    public static bool TryAuthenticateDisplay(
        HttpContext ctx,
        DisplayRegistry registry,
        out DisplayRegistry.DisplayContext display
    )
    {
        // The out value must be assigned on every path, so callers may read it only when the
        // method returns true.
        display = null!;
        var displayId = ctx.Request.Headers["X-LansaZa-DisplayId"].FirstOrDefault()?.Trim();
        // Two secret header spellings are accepted, and the first non-null one wins. A present but
        // blank first header trims to "" and so stops the fallback.
        var displaySecret = ctx.Request.Headers["X-LansaZa-DisplaySecret"].FirstOrDefault()?.Trim()
            ?? ctx.Request.Headers["X-LansaZa-Display-Secret"].FirstOrDefault()?.Trim();

        // Only ids already in the registry's known list reach GetOrCreate, so an arbitrary header
        // value is never passed to it.
        if (
            string.IsNullOrWhiteSpace(displayId) ||
            !registry.GetKnownDisplayIds().Contains(displayId)
        ) return false;
        var candidate = registry.GetOrCreate(displayId);
        // A missing secret is compared as the empty string.
        if (!candidate.SecretEquals(displaySecret ?? "")) return false;

        display = candidate;
        return true;
    }

    public static void MapDisplayDiscovery(this WebApplication app, string accessMode)
    {
        app.MapGet("/api/displays/nearby", (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var peer = RemoteAuthorization.GetClientIpKey(ctx);
            if (!CanDiscover(accessMode, peer))
                return Error(403, "Screen discovery needs a home server or the same public router connection. Enter a Display code to connect.");

            // Displays with a blank secret are skipped. In router mode each snapshot also receives
            // the caller's IP, while lan mode passes null. Results are sorted by name
            // case-insensitively and capped at 50.
            var displays = registry.GetKnownDisplayIds()
                .Select(registry.GetOrCreate)
                .Where(display => !string.IsNullOrWhiteSpace(display.Secret))
                .Select(display => display.Presence.Snapshot(
                    display.Pairing.IsPaired(),
                    accessMode == "router" ? peer : null))
                .OfType<NearbyDisplay>()
                .OrderBy(display => display.Name, StringComparer.OrdinalIgnoreCase)
                .Take(50)
                .ToArray();
            return Results.Json(new {
                ok = true,
                displays,
                scope = accessMode == "router" ? "router" : "home"
            });
        });

        app.MapPost("/api/display/presence", async (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (!TryAuthenticateDisplay(ctx, registry, out var display))
                return Error(401, "Invalid Display credentials");

            JsonDocument document;
            try
            {
                // Malformed JSON is answered with 400, and the parse stops if the client aborts.
                document = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
            }
            catch (JsonException)
            {
                return Error(400, "Invalid presence request");
            }

            // Disposes the parsed document on every return path below.
            using (document)
            {
                var body = document.RootElement;
                if (body.ValueKind != JsonValueKind.Object)
                    return Error(400, "Invalid presence request");

                string? name = null;
                bool? phoneAudioSupported = null;
                // The name is optional, but when present it must be a string. It is trimmed before
                // validation, so "  TV  " is checked as "TV".
                if (body.TryGetProperty("name", out var rawName))
                {
                    if (rawName.ValueKind != JsonValueKind.String)
                        return Error(400, "Display name must be 1–60 characters without control characters");
                    name = rawName.GetString()!.Trim();
                    if (!DisplayPresence.IsValidName(name))
                        return Error(400, "Display name must be 1–60 characters without control characters");
                }
                // The platform is only checked against the five allowed values here.
                if (body.TryGetProperty("platform", out var rawPlatform) &&
                    (rawPlatform.ValueKind != JsonValueKind.String ||
                     rawPlatform.GetString() is not ("web" or "android" or "ios" or "tizen" or "tvos")))
                    return Error(400, "Invalid Display platform");
                if (body.TryGetProperty("phoneAudioSupported", out var rawPhoneAudio))
                {
                    if (rawPhoneAudio.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        return Error(400, "Invalid phone audio capability");
                    phoneAudioSupported = rawPhoneAudio.GetBoolean();
                }
                int? width = null;
                int? height = null;
                // Width and height are read only as a pair, and if one is missing both are
                // ignored. Each must be an Int32 from 1 to 20000.
                if (body.TryGetProperty("width", out var rawWidth)
                    && body.TryGetProperty("height", out var rawHeight))
                {
                    if (rawWidth.ValueKind != JsonValueKind.Number ||
                        rawHeight.ValueKind != JsonValueKind.Number ||
                        !rawWidth.TryGetInt32(out var parsedWidth) ||
                        !rawHeight.TryGetInt32(out var parsedHeight) ||
                        parsedWidth is < 1 or > 20000 ||
                        parsedHeight is < 1 or > 20000)
                        return Error(400, "Invalid Display dimensions");
                    width = parsedWidth;
                    height = parsedHeight;
                }
                // The IP is resolved before any state change, so this 403 leaves the display
                // untouched.
                var ip = RemoteAuthorization.GetClientIpKey(ctx);
                if (ip is null)
                    return Error(403, "Cannot determine Display network");
                // The name is captured before the presence changes so that a rename can be
                // detected afterwards.
                var previousName = display.Presence.Name;
                display.Presence.RestoreName(name);
                display.Presence.Update(null, phoneAudioSupported);
                if (previousName != display.Presence.Name)
                    display.State.Update(state => state);
                if (width is { } viewportWidth && height is { } viewportHeight)
                {
                    var viewport = new ViewportDto(viewportWidth, viewportHeight);
                    // The state is written only when the viewport differs from the stored one.
                    if (display.State.Get().Viewport != viewport)
                        display.State.Update(state =>
                        {
                            state.Viewport = viewport;
                            return state;
                        });
                }
                // ip cannot be null here because of the check above.
                display.UpdateDisplaySeenIp(ip!.ToString());
                return Results.Json(new { ok = true, name = display.Presence.Name });
            }
        });
    }

    private static IResult Error(int status, string message) =>
        Results.Json(new { ok = false, error = message }, statusCode: status);
}
