/*
 * Maps the HTTP API that Remotes paired with a Display use to rename the screen, read their
 * pairing session, create, join or revoke invitations, remove the guest and leave. Every handler
 * except join first resolves the caller's token to a display through Authorized, which also
 * applies the access mode's IP rule. Join has no token yet, so it scans the known displays for the
 * one holding the invite and issues a new token. Successful changes are stamped through Changed,
 * and removing or losing a guest purges that member's uploads through RemoveUploads.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

public static class RemoteEndpoints
{
    /// <summary>
    /// With no argument, data is still present in the JSON and serialized as null.
    /// </summary>
    private static IResult Ok(object? data = null) => Results.Json(new { ok = true, data });
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, so every token is 68 characters
    /// including the prefix.
    /// </summary>
    private static string Token() => "tok_" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Returns null when the handler may proceed, otherwise the error to send back; display is only
    /// meaningful when the result is null.
    /// </summary>
    private static IResult? Authorized(HttpContext ctx, DisplayRegistry registry, string mode, out DisplayRegistry.DisplayContext display, out string token)
    {
        token = RemoteAuthorization.GetToken(ctx) ?? "";
        // The out parameter must be assigned before the lookup can fail and return early.
        display = null!;
        if (!registry.TryGetByToken(token, out _, out display)) return Error(401, "Pair with a Display first");
        // Whatever EnforceTokenIp returns becomes the result, so a null from it admits the caller.
        return RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(ctx), token);
    }

    /// <summary>
    /// LastCommand, LastUpdatedAt and UpdatedAtMs all get one shared millisecond timestamp.
    /// </summary>
    private static void Changed(DisplayRegistry.DisplayContext display, string type) => display.State.Update(s =>
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        s.LastCommand = new LastCommand(type, now);
        s.LastUpdatedAt = s.UpdatedAtMs = now;
        return s;
    });

    private static void RemoveUploads(DisplayRegistry.DisplayContext display, string memberId, GalleryService gallery)
    {
        // Pending batches for the member are cancelled before the state update removes the images
        // they would belong to.
        display.Batches.CancelForMember(memberId);
        display.State.Update(state =>
        {
            // If the member had no images, the state comes back untouched and MediaRemovalRevision
            // is not bumped.
            var removed = display.Images.RemoveForUploader(memberId).ToHashSet(StringComparer.Ordinal);
            if (removed.Count == 0) return state;
            gallery.RemoveStreams(display.DisplayId, removed);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var g = state.Gallery;
            if (g is not null)
            {
                // The active item is captured before removal so the selection can follow it: with
                // items A, B, C and C active at index 2, removing A moves C to index 1 and keep
                // becomes 1.
                var oldIndex = g.IndexAt(now);
                var active = g.Items.ElementAtOrDefault(oldIndex)?.StreamId;
                g.Items.RemoveAll(item => removed.Contains(item.StreamId));
                if (g.Items.Count == 0) state.Gallery = null;
                else
                {
                    var keep = g.Items.FindIndex(item => item.StreamId == active);
                    // If the active item itself was removed, the old index is clamped: removing C
                    // from A, B, C at index 2 leaves A, B and Math.Min(2, 1) selects B.
                    g.ActiveIndex = keep >= 0 ? keep : Math.Min(oldIndex, g.Items.Count - 1);
                    g.ActiveStreamId = g.Items[g.ActiveIndex].StreamId;
                    // The timer restarts and ExpectedCount matches the shortened list because the
                    // rotation has changed.
                    g.StartedAtMs = now;
                    g.ExpectedCount = g.Items.Count;
                }
            }
            var currentStream = state.Current.ImageStreamId;
            // A removed image that is currently shown is replaced by the gallery's active item, or
            // by an empty current entry with version 1 when no gallery remains.
            if (currentStream is not null && removed.Contains(currentStream))
            {
                var active = state.Gallery?.Items.ElementAtOrDefault(state.Gallery.ActiveIndex);
                state.Current = active is null
                    ? new DisplayCurrent(null, null, 1, null)
                    : new DisplayCurrent(active.StreamId, active.Filename, active.Version, active.ContentType);
            }
            // Media or gallery mode falls back to idle only when neither a gallery nor a current
            // image is left.
            if (state.Gallery is null && state.Current.ImageStreamId is null && state.Mode is "media" or "gallery") state.Mode = "idle";
            if (removed.Contains(state.Presentation.PhotoView.StreamId)) state.Presentation.PhotoView = new PhotoViewDto();
            state.MediaRemovalRevision++;
            state.UpdatedAtMs = state.LastUpdatedAt = now;
            return state;
        });
    }

    public static WebApplication MapRemoteEndpoints(this WebApplication app, string accessMode)
    {
        app.MapPost("/api/remotes/screen-name", async (HttpContext ctx, DisplayRegistry registry, ScreenPlanStore plans) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            // Ownership is checked before any body is read, so non-owners are refused without
            // parsing.
            if (!display.Pairing.IsOwner(token)) return Error(403, "Only the owner Remote can rename this screen");
            var limit = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The server-side body cap is only set when the feature allows it; the declared
            // Content-Length is checked separately below.
            if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = 2048;
            if (ctx.Request.ContentLength > 2048 || !ctx.Request.HasJsonContentType())
                return Error(400, "Invalid screen name request");
            NameRequest? request;
            try { request = await ctx.Request.ReadFromJsonAsync<NameRequest>(ctx.RequestAborted); }
            catch (JsonException) { return Error(400, "Invalid screen name request"); }
            catch (BadHttpRequestException) { return Error(400, "Invalid screen name request"); }
            // A missing body or name becomes an empty string, which IsValidName then judges.
            var name = request?.Name?.Trim() ?? "";
            if (!DisplayPresence.IsValidName(name))
                return Error(400, "Enter a screen name with 1–60 characters and no control characters");
            // Ownership is checked again after the awaited body read, so the rename uses ownership
            // as it stands after the await.
            if (!display.Pairing.IsOwner(token)) return Error(403, "Only the owner Remote can rename this screen");
            // The plan store, the presence record and the change stamp are updated in that order.
            plans.Rename(display.DisplayId, name);
            display.Presence.Update(name);
            Changed(display, "display.rename");
            return Ok(new { name });
        });
        app.MapGet("/api/remotes/session", (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            // A token can still resolve to a display while its session is gone, which is reported
            // as expired pairing.
            var s = display.Pairing.Session(token); return s is null ? Error(401, "Pairing expired") : Ok(s);
        });
        app.MapPost("/api/remotes/invite", (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            if (!display.Pairing.IsOwner(token)) return Error(403, "Only the principal Remote can invite a friend");
            if (!display.Pairing.TryCreateInvite(token, out var invite, out var expiresAtMs))
                return Error(409, "Two Remotes are included free per screen. A third requires paid Remote access, which is not available yet. Remove the current guest to invite a replacement.");
            // Integer division truncates the remaining time, so 299,999 ms left is reported as 299
            // seconds.
            Changed(display, "remote.invite"); return Ok(new { inviteCode = invite, expiresInSeconds = (expiresAtMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000 });
        });
        app.MapPost("/api/remotes/join", async (HttpContext ctx, DisplayRegistry registry) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            // A request without Content-Length passes this check, since a null length never
            // compares greater than 2048.
            if (ctx.Request.ContentLength > 2048) return Error(400, "Invitation request is too large");
            JoinRequest? request;
            try { request = await ctx.Request.ReadFromJsonAsync<JoinRequest>(ctx.RequestAborted); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException) { return Error(400, "Enter a valid invitation"); }
            var invite = request?.InviteCode?.Trim() ?? "";
            // The code must be "invite_" followed by exactly 48 lowercase hex characters.
            if (!System.Text.RegularExpressions.Regex.IsMatch(invite, "^invite_[a-f0-9]{48}$")) return Error(400, "Enter the invitation from the principal Remote");
            var clientIp = RemoteAuthorization.GetClientIpKey(ctx);
            if (clientIp is null) return Error(403, "Cannot determine client IP");
            // The first display whose pairing holds the invite decides the outcome; its failures
            // return at once rather than trying other displays.
            foreach (var displayId in registry.GetKnownDisplayIds())
            {
                var display = registry.GetOrCreate(displayId);
                if (!display.Pairing.InviteMatches(invite)) continue;
                // The paid-slot check runs before the network check, so an inactive slot gives 402
                // whatever the caller's address.
                if (!ctx.RequestServices.GetRequiredService<ScreenPlanStore>().Allows(displayId)) return Error(402, "This screen's paid slot is inactive.");
                if (accessMode != "open")
                {
                    // Outside "open" mode, the caller must match the paired client's address, or
                    // the display's seen address when there is none; a missing or unparsable
                    // address is refused.
                    if (!IPAddress.TryParse(display.PairedClientIp ?? display.DisplaySeenIp, out var displayIp)
                        || !RemoteAuthorization.MatchesBinding(displayIp, clientIp))
                        return Error(403, "Join from the Display's network/router");
                }
                // The token is generated before TryJoin and simply dropped if the join is refused.
                var token = Token();
                if (!display.Pairing.TryJoin(invite, token, request?.Label, clientIp.ToString())) return Error(409, "This invitation has already been used or the screen is full");
                // Built directly instead of through Ok, so token, displayId and role sit at the
                // top level rather than under data.
                Changed(display, "remote.join"); return Results.Json(new { ok = true, token, displayId = display.DisplayId, role = "guest" });
            }
            return Error(404, "Invitation expired, revoked, or already used. Ask the principal Remote for a new link.");
        });
        app.MapPost("/api/remotes/invite/revoke", (HttpContext ctx, DisplayRegistry registry) =>
        {
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            // RevokeInvite reports refusal for any token that is not the principal's.
            if (!display.Pairing.RevokeInvite(token)) return Error(403, "Only the principal Remote can revoke invitations");
            Changed(display, "remote.invite.revoke"); return Ok(new { session = display.Pairing.Session(token) });
        });
        app.MapPost("/api/remotes/guest/revoke", (HttpContext ctx, DisplayRegistry registry, GalleryService gallery) =>
        {
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            if (!display.Pairing.RevokeGuest(token, out var removed)) return Error(403, "Only the principal Remote can remove the guest");
            // A successful revoke may remove no guest, in which case no uploads are purged but the
            // change is still stamped.
            if (removed is not null) RemoveUploads(display, removed.Id, gallery);
            Changed(display, "remote.guest.revoke"); return Ok(new { session = display.Pairing.Session(token) });
        });
        app.MapPost("/api/remotes/leave", (HttpContext ctx, DisplayRegistry registry, GalleryService gallery) =>
        {
            var auth = Authorized(ctx, registry, accessMode, out var display, out var token); if (auth is not null) return auth;
            // Leave refuses the principal, who must disconnect instead; a guest who leaves has
            // their uploads purged like a removed guest.
            if (!display.Pairing.Leave(token, out var removed)) return Error(409, "The principal Remote must use Disconnect to end the screen session");
            if (removed is not null) RemoveUploads(display, removed.Id, gallery);
            Changed(display, "remote.leave"); return Ok(null);
        });
        return app;
    }
    /// <summary>
    /// Request bodies for join and rename; Label is optional and passed through to TryJoin
    /// unchanged.
    /// </summary>
    private sealed record JoinRequest(string InviteCode, string? Label);
    private sealed record NameRequest(string Name);
}
