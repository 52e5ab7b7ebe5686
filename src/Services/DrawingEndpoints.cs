/*
 * Serves GET and POST /api/drawing for a Display's shared canvas. Each handler first calls
 * Authorize, which finds the caller by the X-LansaZa-Token header through the registry's token
 * index or, for reads only, by Display headers, applies the IP rule for the access mode, and
 * requires the Display to still be paired. Authorize runs again after each await (the long-poll
 * wait or the body read), so a pairing that ends meanwhile still gets a 401. Open and stop change
 * the Display mode through State.Update, which bumps the revision and wakes state long polls;
 * other operations go to Drawing.Apply.
 */
using System.Text.Json;
using LansaZa.Api.Models;

namespace LansaZa.Api.Services;

/// <summary>
/// HTTP route handlers for the Display-scoped collaborative drawing surface. Paired browsers can read
/// and write the canvas; without a token, the paired Display context may read its own current bitmap.
/// Opening, stopping, background and clear changes are written to the Display state, which wakes its long polls.
/// </summary>
public static class DrawingEndpoints
{
    /// <summary>
    /// Maps the drawing read and write routes.
    /// </summary>
    public static void MapDrawingEndpoints(this WebApplication app, string accessMode)
    {
        app.MapGet("/api/drawing", async (HttpContext context, DisplayRegistry registry) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            var (display, _, failure) = Authorize(context, registry, accessMode, write: false);
            if (failure is not null) return failure;
            string canvasId = context.Request.Query["canvasId"].ToString();
            // A missing or unparsable after becomes -1. waitMs is clamped to 0..20000, so 60000
            // becomes 20000, and a missing value means the canvas is read at once without waiting.
            long after = long.TryParse(context.Request.Query["after"], out long parsedAfter) ? parsedAfter : -1;
            int waitMs = int.TryParse(context.Request.Query["waitMs"], out int wait) ? Math.Clamp(wait, 0, 20000) : 0;
            try
            {
                if (waitMs > 0) await display!.Drawing.Wait(canvasId, after, waitMs, context.RequestAborted);
            }
            catch (OperationCanceledException)
            {
                // A cancelled wait, such as a client disconnect through RequestAborted, answers
                // 499 and does not read the canvas.
                return Results.StatusCode(499);
            }

            (display, _, failure) = Authorize(context, registry, accessMode, write: false);
            // Checked again after the wait, so a Remote revoked or a Display unpaired during the
            // long poll gets a 401 and no canvas data.
            if (failure is not null) return failure;
            return Results.Json(new { ok = true, drawing = display!.Drawing.Read(canvasId, after) });
        });

        app.MapPost("/api/drawing", async (HttpContext context, DisplayRegistry registry) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            var (display, member, failure) = Authorize(context, registry, accessMode, write: true);
            if (failure is not null) return failure;
            // This only rejects a declared Content-Length. A chunked body has no length, so the
            // comparison is false and the 32 KiB request body cap set below limits it instead;
            // going past that cap comes out as the BadHttpRequestException caught further down.
            if (context.Request.ContentLength > 32 * 1024) return Error(StatusCodes.Status413PayloadTooLarge, "Drawing update is too large.");
            if (!context.Request.HasJsonContentType()) return Error(StatusCodes.Status415UnsupportedMediaType, "Drawing updates must use JSON.");
            var bodyLimit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (bodyLimit is not null && !bodyLimit.IsReadOnly)
                bodyLimit.MaxRequestBodySize = 32 * 1024;
            DrawingRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync<DrawingRequest>(context.RequestAborted);
            }
            catch (JsonException)
            {
                return Error(StatusCodes.Status400BadRequest, "Invalid drawing update.");
            }
            catch (BadHttpRequestException exception)
            {
                return Error(exception.StatusCode, "Invalid drawing update.");
            }
            if (request is null) return Error(StatusCodes.Status400BadRequest, "Missing drawing update.");

            (display, member, failure) = Authorize(context, registry, accessMode, write: true);
            // Reading the body is an await, so pairing is checked again before anything changes.
            if (failure is not null) return failure;
            try
            {
                if (request.Op is "open" or "stop")
                {
                    display!.State.Update(state =>
                    {
                        if (request.Op == "open")
                        {
                            // Open is given the mode being replaced before it is overwritten. A
                            // later stop sets the mode from ReturnMode.
                            display.Drawing.Open(state.Mode);
                            state.Mode = "drawing";
                        }
                        else if (state.Mode == "drawing")
                        {
                            // Stop only changes the mode while the Display is still in drawing
                            // mode. If another mode has taken over, that mode stays, but the
                            // metadata and LastCommand are still refreshed.
                            state.Mode = display.Drawing.ReturnMode;
                        }
                        state.Drawing = display.Drawing.Metadata();
                        state.LastCommand = new LastCommand("drawing." + request.Op, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        state.UpdatedAtMs = state.LastUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        return state;
                    });
                    var opened = display.Drawing.Reply();
                    return Results.Json(new { ok = true, drawing = opened, display = display.State.Get() });
                }

                // State.Get returns a reconciled copy, so this check only reads the mode. Strokes
                // are refused with 409 until an open has put the Display into drawing mode.
                if (display!.State.Get().Mode != "drawing")
                {
                    return Error(StatusCodes.Status409Conflict, "Open the canvas on your Display before drawing.");
                }
                // The owner flag comes from the member's role string being exactly "owner".
                var reply = display.Drawing.Apply(request, member!.Id, member.Role == "owner");
                // Only background and clear write to the Display state. Ordinary strokes leave the
                // revision unchanged, so state long polls do not wake for them; canvas readers use
                // Drawing.Wait instead.
                if (request.Op is "background" or "clear")
                {
                    display.State.Update(state =>
                    {
                        state.Drawing = display.Drawing.Metadata();
                        return state;
                    });
                }
                return Results.Json(new { ok = true, drawing = reply });
            }
            catch (DrawingError exception)
            {
                // DrawingError supplies its own status code, which is returned together with its
                // message.
                return Error(exception.Status, exception.Message);
            }
        });
    }

    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);

    /// <summary>Resolves the calling Remote or Display and checks that the Display is still paired.</summary>
    private static (DisplayRegistry.DisplayContext? Display, PairingService.RemoteMember? Member, IResult? Failure)
        Authorize(HttpContext context, DisplayRegistry registry, string mode, bool write)
    {
        string token = context.Request.Headers["X-LansaZa-Token"].FirstOrDefault()?.Trim() ?? "";
        DisplayRegistry.DisplayContext? display;
        PairingService.RemoteMember? member = null;
        if (!string.IsNullOrEmpty(token))
        {
            if (!registry.TryGetByToken(token, out _, out display))
                return (null, null, Error(StatusCodes.Status401Unauthorized, "Pairing expired."));
            member = display.Pairing.Member(token);
            var ipFailure = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), token);
            if (ipFailure is not null) return (null, null, ipFailure);
        }
        else if (write || !ApiHelpers.TryGetDisplayFromHeaders(context, registry, out _, out display, out _))
        {
            // A write with no token is always refused. A read with no token is allowed only when
            // the Display headers resolve to a context.
            return (null, null, Error(StatusCodes.Status401Unauthorized, "Paired Remote or Display authentication is required."));
        }
        else if (RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), null) is { } displayFailure)
        {
            return (null, null, displayFailure);
        }

        // This applies to token callers and Display callers alike, so a Display whose pairing has
        // ended cannot read its own canvas either.
        if (!display.Pairing.IsPaired()) return (null, null, Error(StatusCodes.Status401Unauthorized, "The screen has disconnected."));
        return (display, member, null);
    }
}
