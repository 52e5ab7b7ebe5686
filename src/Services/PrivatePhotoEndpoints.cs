/*
 * Maps HTTP routes, only when the private-photo setting is on, that relay encrypted photo packets
 * from a paired Remote to a paired Display through the Display's shared PrivatePhotoRelay. The
 * flow runs in order: the Display opens a channel code, long-polls receive (Listen creates a
 * delivery), the Remote sends (Reserve claims that delivery and completes its Packet), and the
 * Display posts a receipt (Acknowledge completes Receipt), which the waiting send returns. Status,
 * close and clear inspect or end the session, and each handler first authenticates the caller as a
 * Display or a Remote.
 */
using System.Text.RegularExpressions;

namespace LansaZa.Api.Services;

/// <summary>Experimental ticket-based one-time photo delivery routes.</summary>
public static class PrivatePhotoEndpoints
{
    /// <summary>
    /// GetValue&lt;bool&gt; yields false when the key is absent, so the routes stay unmapped unless
    /// the setting is explicitly true.
    /// </summary>
    public static bool Enabled(IConfiguration config) => config.GetValue<bool>("LANSAZA_PRIVATE_PHOTOS");

    public static IResult LegacyUploadDisabled() =>
        Error(409, "This server uses Private photos. Open a private photo code on the Display.");

    public static void MapPrivatePhotos(this WebApplication app, string accessMode)
    {
        if (!Enabled(app.Configuration)) return;
        var group = app.MapGroup("/api/private-photos");
        group.AddEndpointFilter(async (ctx, next) =>
        {
            // The header is set before calling next, so every result from the group, errors
            // included, carries no-store.
            ctx.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(ctx);
        });
        group.MapPost("/{channel}/open", (HttpContext ctx, string channel, DisplayRegistry registry) =>
        {
            if (Display(ctx, registry, accessMode, out var display) is { } denied) return denied;
            // Only open checks the code's shape: exactly 22 characters from letters, digits, '_'
            // and '-'. The other routes compare the code against the relay's current channel
            // instead.
            if (!Regex.IsMatch(channel, "^[A-Za-z0-9_-]{22}$")) return Error(400, "Invalid private photo code.");
            // Open cancels any pending delivery and replaces the current channel, which then
            // expires three minutes later.
            display!.PrivatePhotos.Open(channel);
            return Results.NoContent();
        });
        group.MapGet("/{channel}/receive", async (HttpContext ctx, string channel, DisplayRegistry registry) =>
        {
            if (Display(ctx, registry, accessMode, out var display) is { } denied) return denied;
            var relay = display!.PrivatePhotos;
            // Listen returns null if the code is not the current channel, the session is inactive,
            // an item is already showing, or an earlier delivery still lacks a receipt.
            var delivery = relay.Listen(channel, display.Pairing.TokenEquals);
            if (delivery is null) return Error(409, "Open a fresh private photo code.");
            try
            {
                // This is a 24-second long poll. On timeout or client abort the delivery is
                // released so the next poll can call Listen again, and a 204 tells the Display to
                // poll again. A delivery a sender has reserved is still uploading, so the poll
                // waits on until the packet arrives or the sender's own deadline releases it.
                byte[] packet;
                try { packet = await delivery.Packet.Task.WaitAsync(TimeSpan.FromSeconds(24), ctx.RequestAborted); }
                catch (TimeoutException) when (delivery.Reserved) { packet = await delivery.Packet.Task.WaitAsync(ctx.RequestAborted); }
                // The session can be closed or expire while the poll waits, so it is checked again
                // before the packet is handed over.
                if (!relay.IsActive(channel, display.Pairing.TokenEquals)) return Error(409, "Private photo session ended.");
                ctx.Response.Headers.Append("Access-Control-Expose-Headers", "X-LansaZa-Delivery");
                // The Display must echo this id as the delivery query value on the receipt route,
                // where Acknowledge compares it.
                ctx.Response.Headers["X-LansaZa-Delivery"] = delivery.Id.ToString("N");
                return Results.Bytes(packet, "application/octet-stream");
            }
            catch (TimeoutException) { relay.Release(delivery); return Results.NoContent(); }
            catch (OperationCanceledException) { relay.Release(delivery); return Results.NoContent(); }
        });
        group.MapPost("/{channel}/send", async (HttpContext ctx, string channel, DisplayRegistry registry) =>
        {
            if (Remote(ctx, registry, accessMode, out var display, out var token) is { } denied) return denied;
            var relay = display!.PrivatePhotos;
            // A null result with waiting set means no unreserved delivery exists yet, because the
            // Display is not polling or another send holds it, and this gives 425. Any other
            // refusal, such as a different sender token on the channel, gives 409.
            var delivery = relay.Reserve(channel, token, display.Pairing.TokenEquals, out var waiting);
            if (delivery is null) return Error(waiting ? 425 : 409, waiting ? "Waiting for the Display to receive." : "Open a fresh private photo code.");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            // One 45-second deadline covers both reading the upload and waiting for the Display's
            // receipt.
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            try
            {
                var packet = await ReadPacket(ctx, PrivatePhotoRelay.MaxPacketBytes, deadline.Token);
                if (packet is null) return Error(400, "Invalid encrypted photo packet.");
                // TrySetResult fails once the receive side has released and cancelled this
                // delivery.
                if (!relay.IsActive(channel, display.Pairing.TokenEquals) || !delivery.Packet.TrySetResult(packet))
                    return Error(409, "The Display stopped receiving.");
                var receipt = await delivery.Receipt.Task.WaitAsync(deadline.Token);
                return relay.IsActive(channel, display.Pairing.TokenEquals)
                    ? Results.Bytes(receipt, "application/octet-stream") : Error(409, "Private photo session ended.");
            }
            catch (OperationCanceledException) { return Error(409, "The Display did not confirm delivery."); }
            catch (IOException) { return Error(400, "Encrypted upload was interrupted."); }
            finally { relay.Release(delivery); }
        });
        // The delivery and showing values are not in the route template, so they bind from the
        // query string.
        group.MapPost("/{channel}/receipt", async (HttpContext ctx, string channel, Guid delivery, bool showing, DisplayRegistry registry) =>
        {
            if (Display(ctx, registry, accessMode, out var display) is { } denied) return denied;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                var receipt = await ReadPacket(ctx, PrivatePhotoRelay.MaxReceiptBytes, deadline.Token);
                if (receipt is null) return Error(400, "Invalid encrypted receipt.");
                // Acknowledge requires a reserved delivery with this id whose packet has arrived.
                // Showing set to true marks the item visible for 12 hours, and while it is
                // visible, Listen and Reserve refuse the channel.
                return display!.PrivatePhotos.Acknowledge(channel, delivery, receipt, showing, display.Pairing.TokenEquals)
                    ? Results.NoContent() : Error(409, "The sender stopped waiting.");
            }
            catch (OperationCanceledException) { return Error(409, "The receipt expired."); }
            catch (IOException) { return Error(400, "The receipt was interrupted."); }
        });
        group.MapGet("/{channel}/status", (HttpContext ctx, string channel, DisplayRegistry registry) =>
            Display(ctx, registry, accessMode, out var display) is { } denied ? denied
                : display!.PrivatePhotos.IsActive(channel, display.Pairing.TokenEquals) ? Results.NoContent()
                : Error(409, "Private photo session ended."));
        group.MapPost("/{channel}/close", (HttpContext ctx, string channel, DisplayRegistry registry) =>
        {
            if (Display(ctx, registry, accessMode, out var display) is { } denied) return denied;
            display!.PrivatePhotos.Close(channel);
            return Results.NoContent();
        });
        group.MapPost("/clear", (HttpContext ctx, DisplayRegistry registry) =>
        {
            if (Remote(ctx, registry, accessMode, out var display, out var token) is { } denied) return denied;
            // An owner clears everything. Any other token only clears a pending session or visible
            // item that it sent, and gets 403 if it sent neither.
            return display!.PrivatePhotos.ClearBy(token, display.Pairing.IsOwner(token))
                ? Results.NoContent() : Error(403, "Only the sender or principal can clear these photos.");
        });
    }

    private static async Task<byte[]?> ReadPacket(HttpContext ctx, int limit, CancellationToken cancellation)
    {
        // A request without a declared Content-Length, shorter than 29 bytes, over the limit, or
        // not octet-stream is refused before any body is read.
        if (ctx.Request.ContentLength is not { } length || length < 29 ||
            length > limit ||
            !string.Equals(ctx.Request.ContentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
            return null;
        var feature = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The server's body-size cap is set to the same limit when it can still be changed.
        if (feature is not null && !feature.IsReadOnly) feature.MaxRequestBodySize = limit;
        var packet = new byte[(int)length];
        // A body that ends early makes ReadExactlyAsync throw EndOfStreamException, an
        // IOException, which the callers turn into 400.
        await ctx.Request.Body.ReadExactlyAsync(packet, cancellation);
        return packet;
    }

    private static IResult? Remote(HttpContext ctx, DisplayRegistry registry, string mode,
        out DisplayRegistry.DisplayContext? display, out string token)
    {
        token = ctx.Request.Headers["X-LansaZa-Token"].ToString();
        display = null;
        if (string.IsNullOrEmpty(token) || !registry.TryGetByToken(token, out _, out display))
            return Error(401, "Pair with a Display first.");
        // A null result lets the handler continue, because the callers treat any non-null IResult
        // as a denial.
        return RemoteAuthorization.EnforceTokenIp(mode, display!, RemoteAuthorization.GetClientIpKey(ctx), token);
    }

    private static IResult? Display(HttpContext ctx, DisplayRegistry registry, string mode, out DisplayRegistry.DisplayContext? display)
    {
        if (!ApiHelpers.TryGetDisplayFromHeaders(ctx, registry, out _, out display, out var error))
            return Error(401, error!);
        if (!display!.Pairing.IsPaired()) return Error(401, "Pair with a Remote first.");
        // A Display also needs a paired Remote, and it passes no token to the IP check.
        return RemoteAuthorization.EnforceTokenIp(mode, display!, RemoteAuthorization.GetClientIpKey(ctx), null);
    }

    /// <summary>
    /// Every failure shares one JSON shape: ok set to false plus an error message.
    /// </summary>
    private static IResult Error(int status, string message) =>
        Microsoft.AspNetCore.Http.Results.Json(new { ok = false, error = message }, statusCode: status);
}
