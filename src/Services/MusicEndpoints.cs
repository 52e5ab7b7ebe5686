/*
 * Registers the music HTTP endpoints for one audio track per display: a paired remote uploads it
 * and controls playback, and the remote or the display itself gets a short-lived lease to stream
 * the file. Remote-token calls go through Remote, which finds the display by token and checks the
 * client IP against the access mode. Upload and control change state inside display.State.Update
 * and recheck pairing there, so a pairing that ended mid-request returns 401 without changing
 * state. Streaming takes two steps: POST source returns a URL carrying a lease key, and GET stream
 * finds the display whose file store accepts that key.
 */
using LansaZa.Api.Models;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace LansaZa.Api.Services;

public static class MusicEndpoints
{
    public static void MapLansaZaMusic(this WebApplication app)
    {
        // Runs once while the routes are being mapped, before any request can arrive.
        MusicFileStore.CleanAbandonedSessions();
        // Falls back to "router" when the setting is absent; the value is read once and shared by
        // every IP check below.
        var mode = app.Configuration["LANSAZA_ACCESS_MODE"] ?? "router";
        app.MapPost("/api/music/upload", async (HttpContext context, DisplayRegistry registry) =>
        {
            var auth = Remote(context, registry, mode);
            if (auth.Error is not null) return auth.Error;
            // Remote returns a non-null display and token whenever Error is null, which is what
            // the later null-forgiving operators rely on.
            var (display, token, _) = auth;
            try
            {
                // The upload handle is taken before the body is read and held until the handler
                // ends; an UploadBusyException from here becomes 429 below.
                using var upload = display!.MusicFiles.BeginUpload();
                // A null ContentLength compares false and passes; the body size limit set next
                // still applies to it.
                if (context.Request.ContentLength > MusicFileStore.MaxUploadRequestBytes) return Error(413, "Music exceeds the 64 MB limit.");
                var sizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // The limit can only be changed before the body is read, so this must stay ahead
                // of ReadFormAsync; a read-only feature keeps the server's own limit.
                if (sizeFeature is not null && !sizeFeature.IsReadOnly) sizeFeature.MaxRequestBodySize = MusicFileStore.MaxUploadRequestBytes;
                if (!context.Request.HasFormContentType) return Error(400, "Choose an audio file.");
                var form = await context.Request.ReadFormAsync(context.RequestAborted);
                // Exactly one nonempty file is accepted: two files, or one zero-length file, are
                // refused even when the size fits.
                if (form.Files.Count != 1 || form.Files[0].Length <= 0 || form.Files[0].Length > MusicFileStore.MaxBytes)
                    return Error(400, "Choose one nonempty audio file, up to 64 MB.");
                var file = form.Files[0];
                await using var input = file.OpenReadStream();
                // Staging copies the stream before the state update runs, so the long write
                // happens outside it.
                using var candidate = await display!.MusicFiles.StageAsync(input, file.FileName, context.RequestAborted, upload);
                var expired = false;
                display.State.Update(state =>
                {
                    // Pairing can change while a large body is arriving; if it has, the staged
                    // candidate is not committed and the state is returned unchanged.
                    if (!display.Pairing.TokenEquals(token!)) { expired = true; return state; }
                    var track = display.MusicFiles.Commit(candidate);
                    // A new MusicState replaces the old one: it starts playing, keeps the volume,
                    // and increments SeekRevision.
                    state.Music = new MusicState
                    {
                        Track = track, Playing = true, Volume = state.Music.Volume,
                        UpdatedAtMs = Now(), SeekRevision = state.Music.SeekRevision + 1
                    };
                    state.LastCommand = new LastCommand("music.upload", Now());
                    state.LastUpdatedAt = state.UpdatedAtMs = Now();
                    return state;
                });
                return expired ? Error(401, "Pairing expired during upload.") : Ok(display.State.Get().Music);
            }
            catch (InvalidDataException exception)
            {
                return Error(400, exception.Message);
            }
            catch (MusicFileStore.UploadBusyException exception)
            {
                return Error(429, exception.Message);
            }
            catch (BadHttpRequestException exception)
            {
                // The exception's own status code is passed through; only the message depends on
                // whether it is 413.
                return Error(
                    exception.StatusCode,
                    exception.StatusCode == StatusCodes.Status413PayloadTooLarge
                        ? "Music exceeds the 64 MB limit."
                        : "Music upload is incomplete.");
            }
            catch (OperationCanceledException)
            {
                // 499 is not a standard HTTP status; it is returned when the request is cancelled.
                return Error(499, "Music upload stopped.");
            }
        }).DisableAntiforgery();

        app.MapPost("/api/music/control", async (HttpContext context, DisplayRegistry registry) =>
        {
            var auth = Remote(context, registry, mode);
            if (auth.Error is not null) return auth.Error;
            MusicControl? request;
            // Malformed JSON and a non-JSON content type both end as the same 400.
            try { request = await context.Request.ReadFromJsonAsync<MusicControl>(context.RequestAborted); }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException) { return Error(400, "Invalid music control."); }
            if (request is null || request.Action is not ("play" or "pause" or "stop" or "volume" or "seek"))
                return Error(400, "Unknown music action.");
            // NaN and infinities fail IsFinite before the range test, so only finite values from 0
            // to 1 inclusive pass.
            if (request.Action == "volume" && (request.Volume is null || !double.IsFinite(request.Volume.Value) || request.Volume < 0 || request.Volume > 1))
                return Error(400, "Volume must be between 0 and 1.");
            // Positions are limited to 0 through 86400 seconds, one day.
            if (request.Action == "seek" && (
                request.PositionSeconds is null ||
                !double.IsFinite(request.PositionSeconds.Value) ||
                request.PositionSeconds < 0 ||
                request.PositionSeconds > 86400))
                return Error(400, "Choose a position between 0 and 86400 seconds.");
            var display = auth.Display!;
            string? failure = null; var expired = false;
            display.State.Update(state =>
            {
                if (!display.Pairing.TokenEquals(auth.Token!)) { expired = true; return state; }
                var music = state.Music;
                var now = Now();
                // Volume and stop work with no track loaded; play, pause and seek without a track
                // end as 409.
                if (music.Track is null && request.Action is not ("volume" or "stop"))
                {
                    failure = "Choose music first.";
                    return state;
                }
                // The position is recomputed for now and the timestamp reset before Playing
                // changes, so the stored position and UpdatedAtMs describe the same moment.
                music.PositionSeconds = music.PositionAt(now);
                music.UpdatedAtMs = now;
                if (request.Action == "play") music.Playing = true;
                if (request.Action == "pause") music.Playing = false;
                if (request.Action == "volume") music.Volume = request.Volume!.Value;
                if (request.Action == "seek")
                {
                    music.PositionSeconds = request.PositionSeconds!.Value;
                    music.SeekRevision++;
                }
                // Stop deletes the stored files and resets the state, keeping only the volume and
                // an incremented SeekRevision.
                if (request.Action == "stop")
                {
                    display.MusicFiles.ClearAll();
                    state.Music = new MusicState { Volume = music.Volume, SeekRevision = music.SeekRevision + 1 };
                }
                state.LastCommand = new LastCommand("music." + request.Action, now);
                state.LastUpdatedAt = state.UpdatedAtMs = now;
                return state;
            });
            // An expired pairing is reported before any 409 failure.
            return expired ? Error(401, "Pairing expired.") : failure is null ? Ok(display.State.Get().Music) : Error(409, failure);
        });

        app.MapPost("/api/music/source/{id}", (HttpContext context, string id, DisplayRegistry registry) =>
        {
            DisplayRegistry.DisplayContext display;
            var headerToken = RemoteAuthorization.GetToken(context);
            string partition;
            Func<bool> stillAuthorized;
            // A token header selects remote authorization; without one, the caller must
            // authenticate as the display by its id and secret headers.
            if (!string.IsNullOrWhiteSpace(headerToken))
            {
                var auth = Remote(context, registry, mode);
                if (auth.Error is not null) return auth.Error;
                display = auth.Display!;
                // The partition key is a prefix plus the SHA-256 hex digest of the credential.
                partition = "remote:" + Digest(headerToken);
                // The callback goes to the lease so authorization can be checked again later, not
                // only at lease time.
                stillAuthorized = () => display.Pairing.TokenEquals(headerToken);
            }
            else
            {
                var displayId = context.Request.Headers["X-LansaZa-DisplayId"].ToString();
                var secret = context.Request.Headers["X-LansaZa-DisplaySecret"].ToString();
                // Two header spellings are accepted; the first one is used when it is not blank.
                if (string.IsNullOrWhiteSpace(secret)) secret = context.Request.Headers["X-LansaZa-Display-Secret"].ToString();
                if (string.IsNullOrWhiteSpace(displayId)
                    || string.IsNullOrWhiteSpace(secret)
                    || !registry.GetKnownDisplayIds().Contains(displayId))
                    return Error(401, "Display authorization required.");
                display = registry.GetOrCreate(displayId);
                if (!display.SecretEquals(secret) || !display.Pairing.IsPaired())
                    return Error(401, "Display authorization expired.");
                // Display callers pass null as the token to the IP check.
                var displayIpError = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), null);
                if (displayIpError is not null) return displayIpError;
                partition = "display:" + Digest(secret);
                stillAuthorized = () => display.SecretEquals(secret) && display.Pairing.IsPaired();
            }
            try
            {
                // For display callers headerToken is blank and is passed as it is.
                var lease = display.MusicFiles.Lease(id, partition, stillAuthorized, headerToken);
                context.Response.Headers.CacheControl = "no-store";
                // The id is escaped because it becomes a path segment; the lease key is appended
                // as is.
                return Ok(new { streamUrl = "/api/music/stream/" + Uri.EscapeDataString(id) + "?lease=" + lease.Key, expiresAtMs = lease.ExpiresAtMs });
            }
            catch (KeyNotFoundException exception) { return Error(404, exception.Message); }
            catch (InvalidDataException exception) { return Error(429, exception.Message); }
        });

        app.MapGet("/api/music/stream/{id}", (HttpContext context, string id, DisplayRegistry registry) =>
        {
            var key = context.Request.Query["lease"].ToString();
            // A key that is not exactly 48 characters is refused without scanning any display.
            if (key.Length != 48) return Error(401, "Music playback authorization required.");
            // Displays are tried in order; the first whose store accepts both id and key serves
            // the file.
            foreach (var displayId in registry.GetKnownDisplayIds())
            {
                var display = registry.GetOrCreate(displayId);
                if (!display.MusicFiles.TryLease(id, key, out var item, out var lease)) continue;
                // The IP check uses the token recorded in the lease, so for display-issued leases
                // it gets whatever the lease holds.
                var ipError = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), lease.RemoteToken);
                if (ipError is not null) return ipError;
                context.Response.Headers.CacheControl = "no-store";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                try
                {
                    // FileShare.Delete lets the file be deleted while it is streaming, and range
                    // processing lets the player seek by byte range.
                    return Results.File(new FileStream(item.Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete),
                        item.ContentType, enableRangeProcessing: true);
                }
                catch (FileNotFoundException) { return Error(404, "Music was stopped or replaced."); }
                catch (DirectoryNotFoundException) { return Error(404, "Music is no longer available."); }
            }
            // Reached when no display accepts the key.
            return Error(401, "Music playback authorization expired. Reconnect the Display.");
        });
    }

    /// <summary>
    /// Either the display and token come back with a null error, or both are null and the error is
    /// a 401 or the IP-check result.
    /// </summary>
    private static (DisplayRegistry.DisplayContext? Display, string? Token, IResult? Error) Remote(HttpContext context, DisplayRegistry registry, string mode)
    {
        var token = RemoteAuthorization.GetToken(context);
        if (string.IsNullOrWhiteSpace(token) || !registry.TryGetByToken(token, out _, out var display))
            return (null, null, Error(401, "Pair with a Display first."));
        var error = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), token);
        return error is null ? (display, token, null) : (null, null, error);
    }

    /// <summary>
    /// Gives 64 uppercase hex characters, the SHA-256 of the value's UTF-8 bytes.
    /// </summary>
    private static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private sealed record MusicControl(string Action, double? Volume = null, double? PositionSeconds = null);
    /// <summary>
    /// Current UTC time in Unix milliseconds, used for every timestamp in the state.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// All responses share one JSON shape: ok plus data on success, ok plus error with the status
    /// code on failure.
    /// </summary>
    private static IResult Ok(object data) => Results.Json(new { ok = true, data });
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);
}
