/*
 * Maps HTTP endpoints that move control of a Display between its paired Remotes. Three
 * Remote-facing POST routes (transfer, request and cancel) check the Remote's token and IP rule,
 * then call the matching Pairing method. Two Display-facing routes check the Display through its
 * headers, then either create a guest invite or approve or deny a pending takeover. Each
 * successful change goes through Changed, which stamps the Display state with a remote.ownership
 * command.
 */
using Microsoft.AspNetCore.Http.Features;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public static class OwnershipEndpoints
{
    public static WebApplication MapOwnershipEndpoints(this WebApplication app, string accessMode)
    {
        // A foreach gives each iteration its own variable, so each mapped handler keeps its own
        // operation name.
        foreach (var operation in new[] { "transfer", "request", "cancel" })
        {
            app.MapPost("/api/remotes/ownership/" + operation, async (HttpContext ctx, DisplayRegistry registry) =>
            {
                // no-store keeps the returned pairing session out of caches.
                ctx.Response.Headers.CacheControl = "no-store";
                // A missing token becomes an empty string, which fails the lookup and produces a
                // 401.
                var token = RemoteAuthorization.GetToken(ctx) ?? "";
                if (!registry.TryGetByToken(token, out _, out var display)) return Error(401, "Pair with a Display first");
                // A non-null result is an error response and is returned as it is.
                if (RemoteAuthorization.EnforceTokenIp(accessMode, display!, RemoteAuthorization.GetClientIpKey(ctx), token) is { } authorization)
                {
                    return authorization;
                }
                Request? request = null;
                if (operation == "transfer")
                {
                    if (!ctx.Request.HasJsonContentType()) return Error(400, "Ownership requests must use JSON");
                    var sizeLimit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
                    // Caps the body at 2,048 bytes when the server allows the limit to change. A
                    // read-only feature leaves the default limit in place.
                    if (sizeLimit is { IsReadOnly: false }) sizeLimit.MaxRequestBodySize = 2_048;
                    // Malformed JSON and body read errors both map to 400. A literal null body
                    // gives a null request, and an empty member id is then passed to
                    // TransferOwnership.
                    try { request = await ctx.Request.ReadFromJsonAsync<Request>(ctx.RequestAborted); }
                    catch (Exception exception) when (exception is System.Text.Json.JsonException || exception is Microsoft.AspNetCore.Http.BadHttpRequestException) { return Error(400, "Invalid ownership request"); }
                    if (!display!.Pairing.TransferOwnership(token, request?.MemberId ?? ""))
                    {
                        return Error(403, "Only the principal can transfer ownership to the current guest");
                    }
                }
                else if (operation == "request")
                {
                    if (display!.Pairing.RequestTakeover(token) is null) return Error(403, "Only the paired guest can request principal access");
                }
                else if (!display!.Pairing.CancelTakeover(token)) return Error(401, "Pairing expired");
                Changed(display!);
                // The reply carries the caller's session as it stands after the change.
                return Results.Json(new { ok = true, data = new { session = display!.Pairing.Session(token) } });
            });
        }
        app.MapPost("/api/display/remote-invite", (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (!ApiHelpers.TryGetDisplayFromHeaders(ctx, registry, out _, out var display, out var error)) return Error(401, error!);
            var authorization = RemoteAuthorization.EnforceTokenIp(accessMode, display!, RemoteAuthorization.GetClientIpKey(ctx), null);
            if (authorization is not null) return authorization;
            // Invites need the principal's token, and a null token means no principal Remote is
            // paired yet.
            var token = display!.Pairing.Token();
            if (token is null) return Error(409, "Pair a principal Remote first");
            if (!display.Pairing.TryCreateInvite(token, out var invite, out var expires)) return Error(409, "Both Remote slots are occupied. Use the paired guest to request takeover.");
            Changed(display);
            return Results.Json(new { ok = true, data = new { invite, expires_at = expires } });
        });
        app.MapPost("/api/display/ownership", async (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (!ApiHelpers.TryGetDisplayFromHeaders(ctx, registry, out _, out var display, out var error)) return Error(401, error!);
            var authorization = RemoteAuthorization.EnforceTokenIp(accessMode, display!, RemoteAuthorization.GetClientIpKey(ctx), null);
            if (authorization is not null) return authorization;
            if (!ctx.Request.HasJsonContentType()) return Error(400, "Ownership decisions must use JSON");
            var sizeLimit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (sizeLimit is { IsReadOnly: false }) sizeLimit.MaxRequestBodySize = 2_048;
            Request? request;
            try { request = await ctx.Request.ReadFromJsonAsync<Request>(ctx.RequestAborted); }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or Microsoft.AspNetCore.Http.BadHttpRequestException) { return Error(400, "Invalid ownership decision"); }
            // A null body is refused outright. A missing request id is passed as an empty string,
            // and an omitted approve value counts as false, so it denies.
            if (request is null || !display!.Pairing.ResolveTakeover(request.RequestId ?? "", request.Approve))
            {
                return Error(409, "This takeover request expired or was cancelled");
            }
            Changed(display!);
            return Results.Json(new { ok = true });
        });
        return app;
    }

    static IResult Error(int code, string message) => Results.Json(new { ok = false, error = message }, statusCode: code);
    /// <summary>
    /// One timestamp feeds LastCommand, LastUpdatedAt and UpdatedAtMs, so the three values always
    /// match.
    /// </summary>
    static void Changed(DisplayRegistry.DisplayContext display) => display.State.Update(state => { var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); state.LastCommand = new LastCommand("remote.ownership", timestamp); state.LastUpdatedAt = state.UpdatedAtMs = timestamp; return state; });
    /// <summary>
    /// Both JSON endpoints use this record: transfer reads MemberId, and the Display decision reads
    /// RequestId and Approve.
    /// </summary>
    sealed record Request(string MemberId, string? RequestId, bool Approve = false);
}
