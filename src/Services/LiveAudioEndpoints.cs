/*
 * Lets a paired Remote stream live stereo PCM16 audio through the server to its Display. Start
 * creates a Source in the Display's LiveAudio session and rewrites the music state to name it. The
 * Remote then uploads one raw body into that Source while the Display reads it back as a streamed
 * response. A stop call, the end of the body, or a failed once-per-second authorization check
 * tears the stream down. Each helper that edits the state through display.State.Update first
 * checks that the state still names the same Source id.
 */
using LansaZa.Api.Models;
using System.Threading.Channels;

namespace LansaZa.Api.Services;

public static class LiveAudioEndpoints
{
    public static void MapLansaZaLiveAudio(this WebApplication app)
    {
        // Read once at mapping time, defaulting to "router", and passed to every EnforceTokenIp
        // call below.
        var mode = (app.Configuration["LANSAZA_ACCESS_MODE"] ?? "router").Trim().ToLowerInvariant();

        app.MapPost("/api/music/cast/start", (HttpContext context, DisplayRegistry registry) =>
        {
            var auth = Remote(context, registry, mode);
            if (auth.Response is not null) return auth.Response;
            var display = auth.Display!;
            // Only an explicit false refuses; a null value lets the start proceed.
            if (display.Presence.PhoneAudioSupported is false)
                return Error(409, "Phone audio is not supported on this Display. Your pictures and current music have been kept.");
            // Stays null when the token no longer maps to a pairing member, and that becomes the
            // 401 below.
            LiveAudioSession.Source? source = null;
            display.State.Update(state =>
            {
                var member = display.Pairing.Member(auth.Token!);
                if (member is null) return state;
                // Starting stops any previous Source, so a second start replaces the first stream.
                // The new MusicState keeps only the volume and an incremented SeekRevision next to
                // the Source's description.
                source = display.LiveAudio.Start(auth.Token!, member.Id);
                display.MusicFiles.ClearAll();
                var now = Now();
                state.Music = new MusicState
                {
                    Live = source.Describe(),
                    Volume = state.Music.Volume,
                    UpdatedAtMs = now,
                    SeekRevision = state.Music.SeekRevision + 1
                };
                state.LastCommand = new LastCommand("music.cast.start", now);
                state.LastUpdatedAt = state.UpdatedAtMs = now;
                return state;
            });
            context.Response.Headers.CacheControl = "no-store";
            return source is null ? Error(401, "Pairing expired.") : Ok(new { id = source.Id, sampleRate = 48_000, channels = 2, format = "pcm-s16le" });
        });

        app.MapPost("/api/music/cast/{id}/upload", async (HttpContext context, string id, DisplayRegistry registry) =>
        {
            var auth = Remote(context, registry, mode);
            if (auth.Response is not null) return auth.Response;
            var display = auth.Display!;
            var source = display.LiveAudio.Find(id);
            if (source is null) return Error(409, "Phone audio was stopped or replaced.");
            if (!source.IsOwnedBy(auth.Token!)) return Error(403, "Only the Remote that started phone audio can upload it.");
            // Only the media type before any ';' parameters is compared, case-insensitively.
            if (!string.Equals(context.Request.ContentType?.Split(';')[0].Trim(), "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                return Error(415, "Send stereo 48 kHz PCM16LE as application/octet-stream.");
            // The uploader flag is never released, and finally stops the Source, so each Source
            // takes exactly one upload and a retry needs a new start.
            if (!source.TryUpload()) return Error(409, "This phone audio source already has an uploader.");
            var bodyLimit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            // The body is open-ended, so the request size limit is lifted whenever the feature
            // allows it.
            if (bodyLimit is not null && !bodyLimit.IsReadOnly) bodyLimit.MaxRequestBodySize = null;
            context.Response.Headers.CacheControl = "no-store";
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, source.Stopped);
            // Once a second the monitor rechecks the token and IP. On failure it ends the Source,
            // whose Stopped token then cancels this read.
            var monitor = WatchAuthorizationAsync(
                () => StillRemote(display, auth.Token!, context, mode),
                () => EndSource(display, source),
                cancellation.Token);
            // Bytes carried over from the previous read that did not fill a four-byte stereo
            // frame; always 0 to 3. The buffer's three extra bytes hold them in front of a full
            // FrameBytes read.
            var pending = 0;
            var buffer = new byte[LiveAudioSession.Source.FrameBytes + 3];
            try
            {
                while (true)
                {
                    var read = await context.Request.Body.ReadAsync(buffer.AsMemory(pending, LiveAudioSession.Source.FrameBytes), cancellation.Token);
                    if (read == 0) break;
                    var available = pending + read;
                    // Only whole frames are published. Example: 1 byte pending plus 1001 read
                    // gives 1002 bytes; 1000 are published and the last 2 are copied to the
                    // buffer's front.
                    var completeBytes = available - available % 4;
                    // Publish returns true only for the first chunk and for the first chunk with
                    // signal, so the state is updated at most twice per upload.
                    if (completeBytes > 0 && source.Publish(buffer.AsSpan(0, completeBytes))) MarkStreaming(display, source);
                    pending = available - completeBytes;
                    if (pending > 0) Buffer.BlockCopy(buffer, completeBytes, buffer, 0, pending);
                }
                // One to three leftover bytes mean the body ended mid-frame.
                if (pending != 0) return Error(400, "PCM audio ended inside a stereo sample.");
                return Ok(new { id, status = "stopped" });
            }
            catch (OperationCanceledException)
            {
                // Rechecking authorization separates a revoked pairing (401) from a stop,
                // replacement or disconnect (409).
                return StillRemote(display, auth.Token!, context, mode) ? Error(409, "Phone audio stopped.") : Error(401, "Pairing expired.");
            }
            catch (BadHttpRequestException exception)
            {
                return Error(exception.StatusCode, "Phone audio upload was interrupted.");
            }
            catch (IOException)
            {
                return Error(400, "Phone audio upload was interrupted.");
            }
            finally
            {
                // EndSource edits the state only if it still names this Source, so a replacement
                // started meanwhile is left untouched. The monitor swallows its own cancellation,
                // so awaiting it does not throw.
                EndSource(display, source);
                cancellation.Cancel();
                await monitor;
            }
        }).DisableAntiforgery();

        app.MapPost("/api/music/cast/{id}/listen", (HttpContext context, string id, DisplayRegistry registry) =>
        {
            var auth = Display(context, registry, mode);
            if (auth.Response is not null) return auth.Response;
            var display = auth.Display!;
            var source = display.LiveAudio.Find(id);
            if (source is null) return Error(409, "Phone audio was stopped or replaced.");
            // Unlike the upload flag, the listener slot is released when the stream ends, so the
            // Display can reconnect to the same Source.
            if (!source.TryListen()) return Error(409, "This phone audio source already has a listener.");
            RefreshConnection(display, source);
            context.Response.Headers.CacheControl = "no-store";
            // Asks an nginx-style proxy not to buffer the response, so frames reach the Display as
            // they are written.
            context.Response.Headers["X-Accel-Buffering"] = "no";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            return Results.Stream(async output =>
            {
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, source.Stopped);
                // On failure this only cancels the stream; the Source keeps running for a later
                // listener.
                var monitor = WatchAuthorizationAsync(
                    () => display.SecretEquals(auth.Secret!) && display.Pairing.IsPaired() &&
                          RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), null) is null,
                    cancellation.Cancel,
                    cancellation.Token);
                try
                {
                    // Headers are flushed before any audio, so the stream opens even while no
                    // frames exist yet.
                    await context.Response.StartAsync(cancellation.Token);
                    await output.FlushAsync(cancellation.Token);
                    using var initialWait = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                    // The first frame must arrive within 30 seconds; later reads wait with no
                    // timeout.
                    initialWait.CancelAfter(TimeSpan.FromSeconds(30));
                    var frame = await source.ReadAsync(initialWait.Token);
                    while (true)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        await output.WriteAsync(frame, cancellation.Token);
                        await output.FlushAsync(cancellation.Token);
                        frame = await source.ReadAsync(cancellation.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (ChannelClosedException)
                {
                }
                catch (IOException)
                {
                }
                finally
                {
                    // Disconnects, cancellation and a completed channel all end the stream quietly
                    // above. Cleanup frees the listener slot and writes ReceiverConnected back
                    // into the state.
                    cancellation.Cancel();
                    await monitor;
                    source.ReleaseListener();
                    RefreshConnection(display, source);
                }
            }, "application/octet-stream");
        }).DisableAntiforgery();

        app.MapPost("/api/music/cast/{id}/stop", (HttpContext context, string id, DisplayRegistry registry) =>
        {
            var auth = Remote(context, registry, mode);
            if (auth.Response is not null) return auth.Response;
            var display = auth.Display!;
            // Both are set inside the update: expired when the token is no longer the pairing
            // token, found when the live id matched.
            var found = false;
            var expired = false;
            display.State.Update(state =>
            {
                if (!display.Pairing.TokenEquals(auth.Token!)) { expired = true; return state; }
                if (state.Music.Live?.Id != id) return state;
                found = true;
                var now = Now();
                // Only the state is rewritten here; State.Update then stops the Source, whose
                // id the state no longer names.
                state.Music = new MusicState
                {
                    Volume = state.Music.Volume,
                    UpdatedAtMs = now,
                    SeekRevision = state.Music.SeekRevision + 1
                };
                state.LastCommand = new LastCommand("music.cast.stop", now);
                state.LastUpdatedAt = state.UpdatedAtMs = now;
                return state;
            });
            if (expired) return Error(401, "Pairing expired.");
            return found ? Ok(display.State.Get().Music) : Error(409, "Phone audio was stopped or replaced.");
        });
    }

    /// <summary>
    /// Skipped when the state names another Source or this one has stopped, so a late call cannot
    /// revive a replaced or ended stream.
    /// </summary>
    private static void MarkStreaming(DisplayRegistry.DisplayContext display, LiveAudioSession.Source source)
    {
        display.State.Update(state =>
        {
            var live = state.Music.Live;
            if (live is null || live.Id != source.Id || source.IsStopped) return state;
            live.Status = "streaming";
            live.HasSignal = source.HasSignal;
            live.ReceiverConnected = source.ReceiverConnected;
            state.Music.Playing = true;
            state.Music.UpdatedAtMs = state.LastUpdatedAt = state.UpdatedAtMs = Now();
            return state;
        });
    }

    /// <summary>
    /// Mirrors only ReceiverConnected and HasSignal. It is called as a listener attaches and again
    /// as it detaches.
    /// </summary>
    private static void RefreshConnection(DisplayRegistry.DisplayContext display, LiveAudioSession.Source source)
    {
        display.State.Update(state =>
        {
            var live = state.Music.Live;
            if (live is null || live.Id != source.Id || source.IsStopped) return state;
            live.ReceiverConnected = source.ReceiverConnected;
            live.HasSignal = source.HasSignal;
            state.LastUpdatedAt = state.UpdatedAtMs = Now();
            return state;
        });
    }

    /// <summary>
    /// Stopping first completes the channel and fires Stopped, which ends both the upload read and
    /// any listener. The state is then marked stopped only if it still names this Source.
    /// </summary>
    private static void EndSource(DisplayRegistry.DisplayContext display, LiveAudioSession.Source source)
    {
        source.Stop();
        display.State.Update(state =>
        {
            var live = state.Music.Live;
            if (live is null || live.Id != source.Id) return state;
            live.Status = "stopped";
            live.ReceiverConnected = false;
            state.Music.Playing = false;
            state.Music.UpdatedAtMs = state.LastUpdatedAt = state.UpdatedAtMs = Now();
            return state;
        });
    }

    /// <summary>
    /// Checks authorized after each one-second tick until cancelled. On the first false it calls
    /// expire once and returns.
    /// </summary>
    private static async Task WatchAuthorizationAsync(
        Func<bool> authorized,
        Action expire,
        CancellationToken cancellation)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(cancellation))
                if (!authorized()) { expire(); return; }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// True while the token is still the pairing token and the client IP passes the mode's rule for
    /// that token.
    /// </summary>
    private static bool StillRemote(DisplayRegistry.DisplayContext display, string token, HttpContext context, string mode) =>
        display.Pairing.TokenEquals(token) && RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), token) is null;

    /// <summary>
    /// Yields either the Display and trimmed token with a null Response, or nulls with an error.
    /// Callers return Response whenever it is set and otherwise rely on the other two values.
    /// </summary>
    private static (DisplayRegistry.DisplayContext? Display, string? Token, IResult? Response) Remote(HttpContext context, DisplayRegistry registry, string mode)
    {
        var token = context.Request.Headers["X-LansaZa-Token"].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(token) || !registry.TryGetByToken(token, out _, out var display)) return (null, null, Error(401, "Pair with a Display first."));
        var ipError = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), token);
        return ipError is null ? (display, token, null) : (null, null, ipError);
    }

    /// <summary>
    /// The secret may arrive under either header spelling. Only ids the registry already knows
    /// reach GetOrCreate, so an unknown id is refused rather than creating a context.
    /// </summary>
    internal static (DisplayRegistry.DisplayContext? Display, string? Secret, IResult? Response) Display(HttpContext context, DisplayRegistry registry, string mode)
    {
        var id = context.Request.Headers["X-LansaZa-DisplayId"].ToString().Trim();
        var secret = context.Request.Headers["X-LansaZa-DisplaySecret"].ToString().Trim();
        if (string.IsNullOrEmpty(secret)) secret = context.Request.Headers["X-LansaZa-Display-Secret"].ToString().Trim();
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret) || !registry.GetKnownDisplayIds().Contains(id))
            return (null, null, Error(401, "Display authorization required."));
        var display = registry.GetOrCreate(id);
        if (!display.SecretEquals(secret) || !display.Pairing.IsPaired())
            return (null, null, Error(401, "Display authorization expired."));
        var ipError = RemoteAuthorization.EnforceTokenIp(mode, display, RemoteAuthorization.GetClientIpKey(context), null);
        return ipError is null ? (display, secret, null) : (null, null, ipError);
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// All responses share one JSON envelope: ok with data, or ok = false with error and the given
    /// status.
    /// </summary>
    private static IResult Ok(object data) => Results.Json(new { ok = true, data });
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, error = message }, statusCode: status);
}
