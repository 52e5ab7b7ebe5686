/*
 * Runs an ASP.NET Core web service through which paired remote controllers drive display screens.
 * It configures services and middleware, then maps endpoints for display check-in, pairing by a
 * six-digit code, display state and long-polling, commands, photo uploads and upgrades, media
 * streaming and artwork selection. Each display is a context held by DisplayRegistry: remotes
 * reach it by token, displays by their id and secret headers, and access is further narrowed by
 * the configured access mode and by comparing client IPs with the addresses the display and its
 * pairing recorded. Every change to what a display shows goes through its State.Update callback,
 * which re-checks the pairing token because the pairing can end while a request is in flight, and
 * sets flags that the handler turns into an error after the callback returns. Shared helpers at
 * the end build the JSON envelopes, read headers and tokens, and classify and compare client
 * addresses.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using LansaZa.Api;
using LansaZa.Api.Models;
using LansaZa.Api.Services;
using LansaZa.Api.Services.ArtProviders;

internal class Program
{
    /// <summary>
    /// Builds the host, registers services, installs middleware in a fixed order (forwarded
    /// headers, then CORS, then the LAN gate) and maps every route before blocking in app.Run. The
    /// accessMode value read here is captured by the endpoint lambdas and passed to the mapping
    /// modules.
    /// </summary>
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Raises this logging category's threshold to Warning, so its informational per-request
        // entries are not written while its warnings and errors still are.
        builder.Logging.AddFilter("Microsoft.AspNetCore.Hosting.Diagnostics", LogLevel.Warning);
        // An ASPNETCORE_URLS setting wins; without one the server listens on every IPv4 interface
        // at port 5045, so other devices on the network can reach it.
        builder.WebHost.UseUrls(builder.Configuration["ASPNETCORE_URLS"] ?? "http://0.0.0.0:5045");

        // Parses a comma-separated list of proxy addresses, dropping blank entries and surrounding
        // spaces. Any entry that is not an IP address throws at startup, so the app does not start
        // with a half-read list. An unset value yields an empty array and leaves forwarded headers
        // off.
        var trustedProxies = (builder.Configuration["LANSAZA_TRUSTED_PROXIES"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => IPAddress.TryParse(value, out var proxy)
                ? proxy
                : throw new InvalidOperationException("Invalid LANSAZA_TRUSTED_PROXIES IP: " + value))
            .ToArray();
        if (trustedProxies.Length != 0)
        {
            // Configured only when proxies are listed. The same condition guards
            // UseForwardedHeaders below, so without proxies GetClientIp sees the connection's own
            // remote address.
            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                // Only the client address and scheme are taken from forwarded headers. The scheme
                // feeds the base URLs built from ctx.Request.Scheme in the gallery endpoints and
                // the IsHttps check in PairByCode.
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                // With a limit of 1 only the last entry of X-Forwarded-For is applied, the one
                // added by the listed proxy.
                options.ForwardLimit = 1;
                // Clearing the framework's default known networks and proxies leaves the
                // configured list as the only senders whose forwarded headers are honoured.
                options.KnownNetworks.Clear();
                options.KnownProxies.Clear();
                foreach (var proxy in trustedProxies) options.KnownProxies.Add(proxy);
            });
        }

        // Defaults to "router". This file branches on "lan", where a private client IP is required
        // for /api/, and on "open", where IP binding checks are skipped. Any other value,
        // including the default, takes the non-open paths that compare client and display
        // networks. The string is also handed to most mapping modules.
        var accessMode = (builder.Configuration["LANSAZA_ACCESS_MODE"] ?? "router").Trim().ToLowerInvariant();

        // Serialises property names and dictionary keys in camelCase, so the state DTOs and result
        // envelopes reach clients with names such as updatedAtMs and galleryWalls.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
        });
        // One DisplayRegistry serves the whole process, so every request and the shutdown hook see
        // the same displays, pairings and stored media.
        builder.Services.AddSingleton<DisplayRegistry>();
        // Named client with a 15-second timeout that neither follows redirects nor keeps cookies.
        // A redirect therefore reaches the caller as a response instead of being followed.
        builder.Services.AddHttpClient("Spotify", client => client.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
        builder.Services.AddSingleton<SpotifyAccounts>();
        // Registers the screen-plan services through that module's own method.
        ScreenPlanEndpoints.AddScreenPlans(builder.Services);
        builder.Services.AddSingleton<GalleryService>();
        builder.Services.AddSingleton<ArtCatalogService>();
        // ArtRightsRefresh runs as a background hosted service for the lifetime of the app.
        builder.Services.AddHostedService<ArtRightsRefresh>();
        // The multipart form limit is 260 × 1024 × 1024 = 272,629,760 bytes. The upload handlers
        // reject a file above MediaFileStore.MaxFileBytes themselves, and this limit leaves room
        // above the 256 MB named in their error message for the other form parts, such as a
        // thumbnail of up to 2 MB.
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 260L * 1024 * 1024);
        // Kestrel applies its own body limit separately from form parsing, so a raw-body upload,
        // which is never read as a form, is bounded by this one.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 260L * 1024 * 1024);

        var app = builder.Build();
        // Runs once after the container is built and before any request is served.
        MediaFileStore.CleanAbandonedSessions();
        // On shutdown every known display has its images and music files cleared, its live audio
        // stopped and its Spotify state cleared. Each loop re-reads the known ids and finishes one
        // kind of cleanup for all displays before the next kind starts.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            var registry = app.Services.GetRequiredService<DisplayRegistry>();
            foreach (var id in registry.GetKnownDisplayIds()) registry.GetOrCreate(id).Images.ClearAll();
            foreach (var id in registry.GetKnownDisplayIds()) registry.GetOrCreate(id).MusicFiles.ClearAll();
            foreach (var id in registry.GetKnownDisplayIds()) registry.GetOrCreate(id).LiveAudio.Stop();
            foreach (var id in registry.GetKnownDisplayIds()) registry.GetOrCreate(id).Spotify.Clear();
        });

        // Must run before the LAN gate and the endpoints, so that Connection.RemoteIpAddress, and
        // with it GetClientIp, already holds the forwarded client address when they read it.
        if (trustedProxies.Length != 0) app.UseForwardedHeaders();

        // Adds CORS headers to every response. A real Origin is echoed back, while a missing
        // Origin or the literal "null" that browsers send from sandboxed or file pages gets "*".
        // Vary: Origin keeps caches from serving one origin's response to another, and Max-Age 600
        // lets browsers reuse a preflight for ten minutes.
        app.Use(async (HttpContext ctx, Func<Task> next) =>
        {
            var origin = ctx.Request.Headers.Origin.ToString().Trim();
            if (string.IsNullOrWhiteSpace(origin) || origin == "null")
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
            else
                ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;
            ctx.Response.Headers["Vary"] = "Origin";
            ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,PUT,DELETE,OPTIONS";
            // Lists both casings of several custom headers. Among them are the token, display id
            // and secret headers read by GetHeader, and the X-Filename, X-Content-Type and
            // X-Variant headers read by the upload handler.
            ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, content-type, Authorization, authorization, X-LansaZa-Token, x-lansaza-token, X-LansaZa-Account, X-LansaZa-DisplayId, x-lansaza-displayid, X-LansaZa-DisplaySecret, x-lansaza-displaysecret, X-LansaZa-Display-Secret, x-lansaza-display-secret, X-LansaZa-Remote-Origin, X-LansaZa-Remote-Platform, X-Filename, x-filename, X-Content-Type, x-content-type, X-Variant, x-variant, Cache-Control, cache-control, Pragma, pragma, Range";
            // Exposes the range-related headers so browser scripts can read Content-Range and
            // Accept-Ranges from partial media responses.
            ctx.Response.Headers["Access-Control-Expose-Headers"] = "Content-Range, Accept-Ranges, Content-Length";
            ctx.Response.Headers["Access-Control-Max-Age"] = "600";
            // Every OPTIONS request is answered here with 204 and the headers above, before
            // routing, so no endpoint ever receives a preflight.
            if (ctx.Request.Method == "OPTIONS")
            {
                ctx.Response.StatusCode = 204;
                return;
            }
            await next();
        });

        // LAN gate. In "lan" mode any path starting with /api/ needs a client address that
        // IsPrivateOrLocalIp accepts; otherwise a 403 JSON body is written and the pipeline stops.
        // Paths outside /api/, and every other access mode, pass straight through.
        app.Use(async (HttpContext ctx, Func<Task> next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            // These case-insensitive prefix matches exempt health and IP-debug requests in every
            // mode, so any client can still check liveness and see which address the server
            // resolved for it.
            if (path.StartsWith("/health", StringComparison.OrdinalIgnoreCase)) { await next(); return; }
            if (path.StartsWith("/api/debug/ip", StringComparison.OrdinalIgnoreCase)) { await next(); return; }
            if (accessMode == "lan" && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown client address is refused just like a public one.
                var ip = GetClientIp(ctx);
                if (ip is null || !IsPrivateOrLocalIp(ip))
                {
                    ctx.Response.StatusCode = 403;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.WriteAsync(JsonSerializer.Serialize(new { ok = false, message = "LAN-only: private IP required (this mode only works when API is hosted inside the LAN)" }));
                    return;
                }
            }
            await next();
        });

        app.MapGet("/health", () => Results.Json(new { ok = true, version = "lansaza-1.23.5" }));

        // These modules map further routes on the same app; all but HomeDownloads are given the
        // startup accessMode.
        HomeWeb.UseHomeWeb(app, accessMode);
        HomeDownloads.Map(app);
        RemoteEndpoints.MapRemoteEndpoints(app, accessMode);
        RemoteHandoffEndpoints.MapRemoteHandoffEndpoints(app, accessMode);
        PrivatePhotoEndpoints.MapPrivatePhotos(app, accessMode);
        ScreenPlanEndpoints.MapScreenPlans(app, accessMode);
        // The media replacement routes exist only while private photos are disabled. Enabled is
        // read once here, while the upload handlers below call it again on every request.
        if (!PrivatePhotoEndpoints.Enabled(app.Configuration))
            MediaReplacementEndpoints.MapMediaReplacementEndpoints(app, accessMode);
        OwnershipEndpoints.MapOwnershipEndpoints(app, accessMode);
        DrawingEndpoints.MapDrawingEndpoints(app, accessMode);
        DisplayDiscovery.MapDisplayDiscovery(app, accessMode);

        app.MapGet("/api/sponsor", (IConfiguration config) => Data(SponsorConfiguration.Read(config)));

        // Marked no-store so clients and intermediaries do not cache the advertising settings.
        app.MapGet("/api/advertising/web", (HttpContext context, IConfiguration config) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return Data(GoogleAdsConfiguration.Read(config));
        });

        // Reports the address GetClientIp resolved next to the raw connection address and several
        // proxy-supplied headers, so a forwarded-headers setup can be checked from outside. The
        // headers are echoed as received and feed no decision.
        app.MapGet("/api/debug/ip", (HttpContext ctx) =>
        {
            var clientIp = GetClientIp(ctx);
            var remoteIp = ctx.Connection.RemoteIpAddress;
            return Results.Json(new
            {
                ok = true,
                accessMode,
                clientIp = clientIp?.ToString(),
                remoteIp = remoteIp?.ToString(),
                headers = new
                {
                    cfRay = ctx.Request.Headers["CF-Ray"].ToString(),
                    cfConnectingIp = ctx.Request.Headers["CF-Connecting-IP"].ToString(),
                    xRealIp = ctx.Request.Headers["X-Real-IP"].ToString(),
                    xForwardedFor = ctx.Request.Headers["X-Forwarded-For"].ToString()
                }
            });
        });

        // Display bootstrap. The display names its id and may present its secret;
        // TryGetOrCreateSecret decides whether that is acceptable and yields the secret to return,
        // and a refusal is a 401. The caller's address is then stored as the display's seen IP,
        // which pairing and media streaming later compare against the remote's address.
        app.MapGet("/api/display/secret", (HttpContext ctx, DisplayRegistry reg) =>
        {
            // no-store because the body carries the secret.
            ctx.Response.Headers.CacheControl = "no-store";
            if (!RequireDisplayIdHeader(ctx, out var displayId, out var err)) return Error(400, err);
            var display = reg.GetOrCreate(displayId);
            var presented = GetHeader(ctx, "X-LansaZa-DisplaySecret") ?? GetHeader(ctx, "X-LansaZa-Display-Secret");
            if (!display.TryGetOrCreateSecret(presented, out var secret))
                return Error(401, "Existing display requires its X-LansaZa-DisplaySecret");
            var ip = GetClientIp(ctx);
            if (ip is not null) display.UpdateDisplaySeenIp(ip.ToString());
            return Results.Json(new { ok = true, displayId = display.DisplayId, secret });
        });

        // Display-side reset, authenticated by the display id and secret headers rather than a
        // remote token. All cleanup runs inside State.Update, and the callback returns a brand-new
        // idle DisplayState instead of editing the old one, so every field not set here goes back
        // to its default.
        app.MapPost("/api/display/logout", (HttpContext ctx, DisplayRegistry registry, GalleryService gallery) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            if (!TryGetDisplayContext(ctx, registry, out _, out var display, out var err)) return Error(401, err);
            var ip = GetClientIp(ctx);
            var state = display.State.Update(_ =>
            {
                // Reset ends the current pairing before EnsureCode runs at the end, so the display
                // is left holding a pairing code for the next remote.
                display.Pairing.Reset();
                display.Batches.Cancel();
                display.PrivatePhotos.Close(null);
                display.Images.ClearAll();
                display.MusicFiles.ClearAll();
                gallery.Clear(display.DisplayId);
                // The caller's IP is recorded after ClearNetworkBindings, so whatever that call
                // removed, the address this request came from is what remains recorded.
                display.ClearNetworkBindings();
                if (ip is not null) display.UpdateDisplaySeenIp(ip.ToString());
                display.Pairing.EnsureCode();
                var now = NowMs();
                return new DisplayState { Mode = "idle", LastCommand = new LastCommand("display.logout", now), UpdatedAtMs = now, LastUpdatedAt = now };
            });
            return Results.Json(new { ok = true, state, serverNowMs = NowMs() });
        });

        // Serves the current state to either side. A request with a token is a remote: the token
        // must resolve, pass EnforceToken and still match the pairing after the optional
        // long-poll. Without a token, the display id and secret headers are required, and the
        // display's seen IP and presence name are refreshed. Both paths wait first and check the
        // plan afterwards, so a slot that lapses during the wait is reported on that response.
        app.MapGet("/api/state", async (HttpContext ctx, DisplayRegistry reg, ScreenPlanStore plans) =>
        {
            var ip = GetClientIp(ctx);
            var token = GetToken(ctx);
            if (!string.IsNullOrWhiteSpace(token))
            {
                if (!reg.TryGetByToken(token, out _, out var dByToken)) return Error(401, "Invalid X-LansaZa-Token");
                var denied = EnforceToken(accessMode, dByToken, ip, token);
                if (denied is not null) return denied;
                // The wait can last up to 25 seconds, during which the pairing may be reset. This
                // is why TokenEquals is checked again afterwards, even though TryGetByToken
                // already matched the token.
                await WaitForStateChangeAsync(ctx, dByToken);
                if (!plans.Allows(dByToken.DisplayId)) return Error(402, "This screen's paid slot is inactive.");
                if (!dByToken.Pairing.TokenEquals(token)) return Error(401, "Pairing expired");
                return Results.Json(new { ok = true, state = dByToken.State.Get(), serverNowMs = NowMs() });
            }
            if (!TryGetDisplayContext(ctx, reg, out _, out var d, out var err)) return Error(401, err);
            if (ip is not null) d.UpdateDisplaySeenIp(ip.ToString());
            // Copies the name registered with the screen plan into the display's presence before
            // answering.
            d.Presence.RestoreName(plans.RegisteredName(d.DisplayId));
            await WaitForStateChangeAsync(ctx, d);
            if (!plans.Allows(d.DisplayId)) return Error(402, "This screen's paid slot is inactive.");
            return Results.Json(new { ok = true, state = d.State.Get(), serverNowMs = NowMs() });
        });

        // Lists up to 250 gallery entries, newest first, for the token's display, dropping any
        // whose stream is no longer in the display's image store. A cleared store therefore
        // empties this list even while GalleryService still holds the entries.
        app.MapGet("/api/gallery/list", (HttpContext ctx, DisplayRegistry reg, GalleryService gallery) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var d)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, d, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            // The base URL comes from the request's scheme and host; the scheme reflects
            // X-Forwarded-Proto when trusted proxies are configured.
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            var entries = gallery.ListNewestFirst(d.DisplayId, 250);
            // Each thumbnail URL carries the token in its query string. GetToken falls back to the
            // token query parameter, so the URL works where the X-LansaZa-Token header cannot be
            // sent.
            var response = new GalleryListResponse
            {
                Ok = true,
                Items = entries
                    .Where(entry => d.Images.TryGet(entry.StreamId, out _))
                    .Select(x => new GalleryItemDto
                    {
                        Id = x.Id,
                        Filename = x.Filename,
                        CreatedAtMs = x.CreatedAtMs,
                        TakenAtMs = x.TakenAtMs,
                        StreamId = x.StreamId,
                        ThumbUrl = $"{baseUrl}/api/gallery/thumb/{x.Id}?token={Uri.EscapeDataString(token)}"
                    })
                    .ToList()
            };
            return Results.Json(response);
        });

        // Shows one gallery entry on the display. The entry is looked up before State.Update, but
        // inside it the pairing token and the stream's presence in the image store are checked
        // again, because either can change between the lookup and the update. The outcome leaves
        // the callback in two flags.
        app.MapPost("/api/gallery/select", async (HttpContext ctx, DisplayRegistry reg, GalleryService gallery) =>
        {
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var d)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, d, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            var request = await ctx.Request.ReadFromJsonAsync<GallerySelectRequest>();
            // A missing body, a null galleryId and a whitespace-only id all become an empty string
            // and get a 400.
            var galleryId = (request?.GalleryId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(galleryId)) return Error(400, "galleryId required");
            if (!gallery.TryGet(d.DisplayId, galleryId, out var item)) return Error(404, "galleryId not found");
            var selectionExpired = false;
            var mediaMissing = false;
            d.State.Update(st =>
            {
                if (!d.Pairing.TokenEquals(token))
                {
                    selectionExpired = true;
                    return st;
                }
                if (!d.Images.TryGet(item.StreamId, out var media))
                {
                    mediaMissing = true;
                    return st;
                }
                st.LastCommand = new LastCommand { Type = "gallery.select", AtMs = NowMs() };
                st.LastUpdatedAt = NowMs();
                st.Mode = "media";
                st.Current = new DisplayCurrent(item.StreamId, media.Filename, media.Version, media.ContentType);
                st.Gallery = null;
                st.Art = null;
                st.UpdatedAtMs = NowMs();
                return st;
            });
            // Expiry is reported before a missing stream. When neither flag is set, the callback
            // changed the state and an empty success envelope is returned.
            return selectionExpired ? Error(401, "Pairing expired") : mediaMissing ? Error(404, "galleryId not found") : Data(null);
        });

        // Thumbnails are served by redirecting to the image stream endpoint with the same token.
        // That endpoint, not this one, applies the plan check and the network binding before
        // sending bytes.
        app.MapGet("/api/gallery/thumb/{galleryId}", (HttpContext ctx, string galleryId, DisplayRegistry reg, GalleryService gallery) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var display)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, display, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            if (!gallery.TryGet(display.DisplayId, galleryId, out var entry)) return Results.NotFound();
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Results.Redirect($"{baseUrl}/api/stream/image/{entry.StreamId}?token={Uri.EscapeDataString(token)}");
        });

        // Both routes run the same code-pairing handler.
        app.MapPost("/api/pair", (HttpContext ctx, DisplayRegistry reg) => PairByCode(ctx, reg, accessMode));
        app.MapPost("/api/pair/claim", (HttpContext ctx, DisplayRegistry reg) => PairByCode(ctx, reg, accessMode));

        // Lets only the owning remote end the pairing; a guest gets 403. Pairing, batches, private
        // photos, stored images and music, network bindings and the gallery list are cleared
        // before State.Update. The update then resets what the display shows to idle, with fresh
        // music and fullscreen state.
        app.MapPost("/api/pair/disconnect", (HttpContext ctx, DisplayRegistry reg, GalleryService gallery) =>
        {
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var display)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, display, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            if (!display.Pairing.IsOwner(token))
                return Error(403, "Only the principal Remote can disconnect the screen. Use Leave to disconnect this guest.");
            display.Pairing.Reset();
            display.Batches.Cancel();
            display.PrivatePhotos.Close(null);
            display.Images.ClearAll();
            display.MusicFiles.ClearAll();
            display.ClearNetworkBindings();
            gallery.Clear(display.DisplayId);
            display.State.Update(st =>
            {
                st.LastCommand = new LastCommand { Type = "pair.disconnect", AtMs = NowMs() };
                st.Mode = "idle";
                // DisplayCurrent(null, null, 1, null) is the empty current item used throughout
                // this file whenever no single item is on screen.
                st.Current = new DisplayCurrent(null, null, 1, null);
                st.Gallery = null;
                st.Art = null;
                st.Music = new MusicState();
                st.Fullscreen = new FullscreenDto(false, null);
                st.UpdatedAtMs = NowMs();
                st.LastUpdatedAt = st.UpdatedAtMs;
                return st;
            });
            return Data(null);
        });

        // Central command endpoint. After the token checks, the JSON body supplies a type, an
        // optional operationId and an optional numeric ts. Owner-only types are refused for
        // guests, provider music commands are handed off first, and everything else runs inside
        // one State.Update whose switch edits the state in place. Cases report bad input by
        // setting badRequestMessage and breaking, and the flags become 401 or 400 after the update
        // returns.
        app.MapPost("/api/command", async (HttpContext ctx, DisplayRegistry reg, GalleryService gallery) =>
        {
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var d)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, d, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            // Measures time from here until a photo operation is published in gallery.openStream,
            // which passes the elapsed milliseconds to DisplayOperations.Publish.
            var commandWatch = Stopwatch.StartNew();
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
            var root = doc.RootElement;
            var type = root.TryGetProperty("type", out var typeValue) ? typeValue.GetString() : null;
            // A non-string operationId is treated as absent rather than rejected; a string one
            // must pass DisplayOperations.ValidId.
            var operationId = root.TryGetProperty("operationId", out var operationValue) && operationValue.ValueKind == JsonValueKind.String
                ? operationValue.GetString()
                : null;
            if (operationId is not null && !DisplayOperations.ValidId(operationId)) return Error(400, "Invalid operation ID");
            // The client's ts is recorded as LastCommand.AtMs; when it is missing or not a number,
            // the server's clock is used instead.
            var ts = root.TryGetProperty("ts", out var tsValue) && tsValue.ValueKind == JsonValueKind.Number ? tsValue.GetInt64() : NowMs();
            type = (type ?? "").Trim();
            if (string.IsNullOrWhiteSpace(type)) return Error(400, "Missing command type");
            // Clearing and disconnecting are reserved for the owner token, and this is checked
            // before anything is changed.
            if ((type is "pair.disconnect" or "display.clear" or "image.clear" or "gallery.clear") && !d.Pairing.IsOwner(token))
                return Error(403, "Only the principal Remote can clear or disconnect the screen");
            // The gallery list is cleared here, outside State.Update, so it is emptied even if the
            // token turns out to have expired inside the callback.
            if (type is "pair.disconnect" or "display.clear") gallery.Clear(d.DisplayId);
            var hasPayload = root.TryGetProperty("payload", out var payload);
            // Provider music commands are tried before the state update; a non-null result means
            // the command was handled there and is returned as is.
            var providerResult = ProviderMusic.HandleCommand(ctx, d, token, type, payload);
            if (providerResult is not null) return providerResult;
            string? badRequestMessage = null;
            var commandExpired = false;
            d.State.Update(st =>
            {
                // Re-checked inside the update because the pairing may have been reset since
                // TryGetByToken; on expiry the state is returned unchanged.
                if (!d.Pairing.TokenEquals(token))
                {
                    commandExpired = true;
                    return st;
                }
                // A repeat of an earlier gallery.openStream with the same operation id leaves the
                // state as it is. The repeat is accepted only if it comes from the same pairing
                // member, concerns a photo and targets the same streamId; otherwise the id is
                // reported as already in use.
                if (type == "gallery.openStream" && operationId is not null && st.DisplayOperation?.Id == operationId)
                {
                    var requestedStream = hasPayload && payload.ValueKind == JsonValueKind.Object ? FindStringProperty(payload, "streamId") : null;
                    if (st.DisplayOperation.MemberId != d.Pairing.Member(token)?.Id ||
                        st.DisplayOperation.Kind != "photo" ||
                        st.DisplayOperation.TargetId != requestedStream)
                        badRequestMessage = "This operation ID is already in use";
                    return st;
                }
                // LastCommand and LastUpdatedAt are written before any case runs. They are
                // therefore set for a type that no case handles, which then succeeds with no other
                // change, and also when a case later sets badRequestMessage.
                st.LastCommand = new LastCommand { Type = type, AtMs = ts };
                st.LastUpdatedAt = NowMs();
                switch (type)
                {
                    // Configures the gallery wall for "photos" or "art". The source is checked
                    // first, so payload.TryGetProperty is reached only when payload is an object.
                    // Frames are validated against the ids currently on screen: art work ids or
                    // gallery stream ids, or an empty set when that source shows nothing.
                    case "gallerywall.set":
                    {
                        var source = hasPayload && payload.ValueKind == JsonValueKind.Object ? FindStringProperty(payload, "source") : null;
                        if (source is not ("photos" or "art") || !payload.TryGetProperty("settings", out var settings))
                        {
                            badRequestMessage = "Choose a gallery wall";
                            break;
                        }
                        var available = ((source == "art"
                            ? st.Art?.Items.Select(work => work.Id)
                            : st.Gallery?.Items.Select(item => item.StreamId)) ?? Array.Empty<string>()).ToHashSet();
                        var wall = GalleryWallDto.Parse(settings, available);
                        // An enabled wall with no frames available is refused. A disabled wall is
                        // stored, and the switch stops without touching the mode.
                        if (wall is null || wall.Enabled && available.Count == 0)
                        {
                            badRequestMessage = "Choose valid gallery frames from this screen";
                            break;
                        }
                        st.GalleryWalls[source] = wall;
                        if (!wall.Enabled) break;
                        // Enabling a wall switches to its source's mode and stops automatic
                        // advance: art is frozen on the work showing now, and photos are set to a
                        // paused slideshow layout.
                        st.Mode = source == "art" ? "art" : "media";
                        if (source == "art" && st.Art is not null)
                        {
                            st.Art.ActiveIndex = st.Art.IndexAt(NowMs());
                            st.Art.Playing = false;
                        }
                        if (source == "photos" && st.Gallery is not null)
                        {
                            st.Gallery.Layout = st.Gallery.Mode = st.Gallery.View = "slideshow";
                            st.Gallery.Playing = false;
                        }
                        break;
                    }
                    // Saves or removes a framing for one artwork and jumps to it. This requires
                    // art mode and a work id present in the art items. Automatic removes the saved
                    // view; any other value stores it under the work id. Playback stops, fit
                    // becomes "focal" and an art gallery wall is switched off.
                    case "art.focus":
                    {
                        var focus = hasPayload ? ArtFocusDto.Parse(payload) : null;
                        var artState = st.Art;
                        var focusIndex = focus is not null && artState is not null ? artState.Items.FindIndex(work => work.Id == focus.WorkId) : -1;
                        if (focus is null || artState is null || st.Mode != "art" || focusIndex < 0)
                        {
                            badRequestMessage = "Choose valid focus settings for an artwork on this Display";
                            break;
                        }
                        if (focus.Automatic) artState.FocusViews.Remove(focus.WorkId);
                        else artState.FocusViews[focus.WorkId] = focus;
                        artState.ActiveIndex = focusIndex;
                        artState.StartedAtMs = NowMs();
                        artState.Playing = false;
                        artState.Fit = "focal";
                        if (st.GalleryWalls.TryGetValue("art", out var artWall)) artWall.Enabled = false;
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    case "photo.transform":
                    {
                        // Accepts only a JSON number that is finite and inside the inclusive
                        // range. For example, zoom 4 passes, while 4.5, the string "2" or a
                        // missing value fail; value is 0 on failure.
                        static bool InRange(JsonElement obj, string name, double min, double max, out double value)
                        {
                            value = 0;
                            return obj.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number &&
                                   element.TryGetDouble(out value) && double.IsFinite(value) && value >= min && value <= max;
                        }
                        // selectedId is non-null only when payload is an object, so the
                        // TryGetProperty calls inside InRange below run only on an object.
                        var selectedId = hasPayload && payload.ValueKind == JsonValueKind.Object ? FindStringProperty(payload, "streamId") : null;
                        if (string.IsNullOrEmpty(selectedId) ||
                            !InRange(payload, "zoom", 1, 4, out var zoom) ||
                            !InRange(payload, "centerX", 0, 100, out var centerX) ||
                            !InRange(payload, "centerY", 0, 100, out var centerY))
                        {
                            badRequestMessage = "Choose photo zoom from 1 to 4 and a center from 0 to 100";
                            break;
                        }
                        var photos = st.Gallery;
                        // Works out which photo is on screen now: in a slideshow the item at
                        // IndexAt(now), otherwise the gallery's ActiveStreamId, and without
                        // gallery items the single current image. Zoom is allowed only on that
                        // photo, in media mode, outside collage view and for an image/ content
                        // type.
                        var shownId = photos is { Items.Count: > 0 }
                            ? photos.Layout == "slideshow" ? photos.Items[photos.IndexAt(NowMs())].StreamId : photos.ActiveStreamId
                            : st.Current.ImageStreamId;
                        if (st.Mode != "media" || photos?.View == "collage" || shownId != selectedId ||
                            !d.Images.TryGet(selectedId, out var photo) ||
                            !photo.ContentType.StartsWith("image/", StringComparison.Ordinal))
                        {
                            badRequestMessage = "Select a single photo before zooming";
                            break;
                        }
                        // The slideshow is stopped and switched to focus layout on the chosen
                        // photo, so the zoomed photo stays on screen.
                        if (photos is not null)
                        {
                            photos.ActiveIndex = photos.Items.FindIndex(item => item.StreamId == selectedId);
                            photos.ActiveStreamId = selectedId;
                            photos.Playing = false;
                            photos.Layout = photos.View = photos.Mode = "focus";
                            photos.StartedAtMs = NowMs();
                        }
                        st.Current = new DisplayCurrent(selectedId, photo.Filename, photo.Version, photo.ContentType);
                        // Zoom and center are stored with the stream id in the presentation
                        // settings, the center as two values from 0 to 100.
                        st.Presentation.PhotoView = new PhotoViewDto { StreamId = selectedId, Zoom = zoom, CenterX = centerX, CenterY = centerY };
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Updates picture settings. Each of the six fields is optional, but at least
                    // one must be present. Presence is tested separately from the value, so a
                    // present but invalid value is refused with its own message. Checks run in the
                    // order style, frame, shape, slideshow background, fit, color, and nothing is
                    // applied until every present field passes.
                    case "presentation.set":
                    {
                        if (!hasPayload || payload.ValueKind != JsonValueKind.Object)
                        {
                            badRequestMessage = "Choose picture settings";
                            break;
                        }
                        var hasFit = payload.TryGetProperty("fit", out _);
                        var hasBackground = payload.TryGetProperty("backgroundColor", out _);
                        var fit = FindStringProperty(payload, "fit");
                        var backgroundColor = FindStringProperty(payload, "backgroundColor");
                        var hasStyle = payload.TryGetProperty("slideshowStyle", out _);
                        var hasFrame = payload.TryGetProperty("slideshowFrame", out _);
                        var hasShape = payload.TryGetProperty("slideshowShape", out _);
                        var hasSlideshowBackground = payload.TryGetProperty("slideshowBackground", out _);
                        var style = FindStringProperty(payload, "slideshowStyle");
                        var frame = FindStringProperty(payload, "slideshowFrame");
                        var shape = FindStringProperty(payload, "slideshowShape");
                        var slideshowBackground = FindStringProperty(payload, "slideshowBackground");
                        if (!hasFit && !hasBackground && !hasStyle && !hasFrame && !hasShape && !hasSlideshowBackground)
                        {
                            badRequestMessage = "Choose picture settings";
                            break;
                        }
                        if (hasStyle && !PresentationDto.ValidSlideshowStyle(style))
                        {
                            badRequestMessage = "Choose a supported slideshow style";
                            break;
                        }
                        if (hasFrame && !PresentationDto.ValidSlideshowFrame(frame))
                        {
                            badRequestMessage = "Choose a supported photo frame";
                            break;
                        }
                        if (hasShape && !PresentationDto.ValidSlideshowShape(shape))
                        {
                            badRequestMessage = "Choose a supported frame shape";
                            break;
                        }
                        if (hasSlideshowBackground && !PresentationDto.ValidSlideshowBackground(slideshowBackground))
                        {
                            badRequestMessage = "Choose a supported slideshow background";
                            break;
                        }
                        if (hasFit && !PresentationDto.ValidFit(fit))
                        {
                            badRequestMessage = "Choose a supported picture size";
                            break;
                        }
                        if (hasBackground && !PresentationDto.ValidBackgroundColor(backgroundColor))
                        {
                            badRequestMessage = "Choose a background color in #RRGGBB format";
                            break;
                        }
                        // A fit also updates the current art state, so artworks follow the same
                        // setting.
                        if (hasFit)
                        {
                            st.Presentation.Fit = fit;
                            if (st.Art is not null) st.Art.Fit = fit;
                        }
                        if (hasBackground)
                        {
                            // A custom color switches the slideshow background to "custom".
                            // Because slideshowBackground is applied afterwards, a request
                            // carrying both ends with the explicit slideshowBackground value.
                            st.Presentation.BackgroundColor = backgroundColor!.ToLowerInvariant();
                            st.Presentation.SlideshowBackground = "custom";
                        }
                        if (hasStyle) st.Presentation.SlideshowStyle = style;
                        if (hasFrame) st.Presentation.SlideshowFrame = frame;
                        if (hasShape) st.Presentation.SlideshowShape = shape;
                        if (hasSlideshowBackground) st.Presentation.SlideshowBackground = slideshowBackground;
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Photo gallery transport commands, all requiring a gallery with items. A
                    // style is allowed only with gallery.play and must be valid. intervalSeconds
                    // is allowed only with play or pause, as a whole number from 3 to 3600, so 2,
                    // 3601 and 2.5 are refused.
                    case "gallery.collage":
                    case "gallery.previous":
                    case "gallery.play":
                    case "gallery.next":
                    case "gallery.pause":
                    {
                        var photos = st.Gallery;
                        if (photos is not { Items.Count: > 0 })
                        {
                            badRequestMessage = "Choose photos first";
                            break;
                        }
                        var style = hasPayload ? FindStringProperty(payload, "style") : null;
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("style", out _) &&
                            (type != "gallery.play" || !PresentationDto.ValidSlideshowStyle(style)))
                        {
                            badRequestMessage = "Choose a supported slideshow style";
                            break;
                        }
                        var hasInterval = hasPayload && payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("intervalSeconds", out _);
                        var interval = 0;
                        if (hasInterval &&
                            (type is not ("gallery.play" or "gallery.pause") ||
                             payload.GetProperty("intervalSeconds").ValueKind != JsonValueKind.Number ||
                             !payload.GetProperty("intervalSeconds").TryGetInt32(out interval) ||
                             interval < 3 || interval > 3600))
                        {
                            badRequestMessage = "Choose a slideshow interval from 3 to 3600 seconds";
                            break;
                        }
                        // Freezes the position showing now as ActiveIndex and restarts the timer,
                        // so the moves below count from the visible photo and the slideshow clock
                        // starts again from zero.
                        photos.ActiveIndex = photos.IndexAt(NowMs());
                        photos.StartedAtMs = NowMs();
                        if (hasInterval) photos.IntervalSeconds = interval;
                        if (style is not null) st.Presentation.SlideshowStyle = style;
                        if (type == "gallery.play")
                        {
                            photos.Playing = true;
                            photos.Layout = photos.Mode = photos.View = "slideshow";
                        }
                        if (type == "gallery.collage")
                        {
                            photos.Playing = false;
                            photos.Layout = photos.Mode = photos.View = "collage";
                        }
                        // Play and collage force media mode and drop any art, giving the screen
                        // back to photos.
                        if (type is "gallery.play" or "gallery.collage")
                        {
                            st.Mode = "media";
                            st.Art = null;
                        }
                        if (type == "gallery.pause") photos.Playing = false;
                        // Moves wrap at both ends. With 4 items, next from index 3 gives (3 + 1) %
                        // 4 = 0, and previous from 0 gives (0 + 4 - 1) % 4 = 3.
                        if (type == "gallery.next") photos.ActiveIndex = (photos.ActiveIndex + 1) % photos.Items.Count;
                        if (type == "gallery.previous") photos.ActiveIndex = (photos.ActiveIndex + photos.Items.Count - 1) % photos.Items.Count;
                        var active = photos.Items[photos.ActiveIndex];
                        photos.ActiveStreamId = active.StreamId;
                        // A collage shows several photos, so the single current item is emptied;
                        // every other command points it at the active photo.
                        st.Current = type == "gallery.collage"
                            ? new DisplayCurrent(null, null, 1, null)
                            : new DisplayCurrent(active.StreamId, active.Filename, active.Version, active.ContentType);
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Playback controls for the current media. Play and pause set Paused even
                    // without a payload; muted and loop change only for JSON booleans.
                    case "media.options":
                    case "media.play":
                    case "media.seek":
                    case "media.pause":
                    {
                        if (type == "media.play") st.Playback.Paused = false;
                        if (type == "media.pause") st.Playback.Paused = true;
                        if (!hasPayload || payload.ValueKind != JsonValueKind.Object) break;
                        if (payload.TryGetProperty("muted", out var muted) && (muted.ValueKind is JsonValueKind.True or JsonValueKind.False))
                            st.Playback.Muted = muted.GetBoolean();
                        if (payload.TryGetProperty("loop", out var loop) && (loop.ValueKind is JsonValueKind.True or JsonValueKind.False))
                            st.Playback.Loop = loop.GetBoolean();
                        if (type == "media.seek" && payload.TryGetProperty("position", out var position) &&
                            position.TryGetDouble(out var seconds) && double.IsFinite(seconds) && seconds >= 0)
                        {
                            // Seek accepts a finite, non-negative position capped at 86400
                            // seconds. It also bumps SeekRevision, so a second seek to the same
                            // position still yields a state that differs from the previous one.
                            st.Playback.Position = Math.Min(seconds, 86400d);
                            st.Playback.SeekRevision++;
                        }
                        break;
                    }
                    // Shows one stored item alone. The id may arrive under several property names,
                    // tried in the order written; with none given, the most recently uploaded id
                    // is used. Playback is reset, and gallery and art are dropped.
                    case "image.set":
                    {
                        string? imageId = null;
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object)
                        {
                            imageId = FindStringProperty(payload, "streamId") ?? FindStringProperty(payload, "imageStreamId") ??
                                      FindStringProperty(payload, "imageStreamID") ?? FindStringProperty(payload, "imageId") ??
                                      FindStringProperty(payload, "id");
                        }
                        if (string.IsNullOrWhiteSpace(imageId)) imageId = d.Images.LastId;
                        if (string.IsNullOrWhiteSpace(imageId))
                        {
                            badRequestMessage = "image.set has no streamId and no prior upload exists for this display";
                            break;
                        }
                        if (!d.Images.TryGet(imageId, out var image))
                        {
                            badRequestMessage = "Media not found";
                            break;
                        }
                        st.Mode = "media";
                        st.Current = new DisplayCurrent(imageId, image.Filename, image.Version, image.ContentType);
                        st.Playback = new PlaybackDto();
                        st.Gallery = null;
                        st.Art = null;
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Owner-only full clear. It cancels photo batches, empties the image and music
                    // stores, and resets mode, current item, gallery, art, music, playback and
                    // fullscreen. The gallery list was already cleared before the update.
                    case "display.clear":
                        d.Batches.Cancel();
                        d.Images.ClearAll();
                        d.MusicFiles.ClearAll();
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.Music = new MusicState();
                        st.Playback = new PlaybackDto();
                        st.Fullscreen = new FullscreenDto(false, null);
                        st.UpdatedAtMs = NowMs();
                        break;
                    // Clears what is shown and the stored images, and also closes private photos.
                    // Music is left alone and the gallery list is not cleared here, though the
                    // list endpoint stops showing entries whose images are gone.
                    case "image.clear":
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.UpdatedAtMs = NowMs();
                        d.Batches.Cancel();
                        d.PrivatePhotos.Close(null);
                        d.Images.ClearAll();
                        break;
                    // Builds a gallery from the payload's items array, keeping only ids found in
                    // the image store. With none usable, it falls back to the previous gallery's
                    // ids, or else to the 20 most recent uploads, and fails if that is empty too.
                    case "gallery.show":
                    {
                        var items = new List<GalleryItem>();
                        var previous = st.Gallery;
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object &&
                            payload.TryGetProperty("items", out var requested) && requested.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var entry in requested.EnumerateArray())
                            {
                                var entryId = FindStringProperty(entry, "streamId") ?? FindStringProperty(entry, "imageStreamId") ??
                                              FindStringProperty(entry, "imageId") ?? FindStringProperty(entry, "id");
                                if (!string.IsNullOrWhiteSpace(entryId) && d.Images.TryGet(entryId, out var entryMedia))
                                    items.Add(MediaItem(entryId, entryMedia));
                            }
                        }
                        if (items.Count == 0)
                        {
                            var fallback = previous is { Items.Count: > 0 }
                                ? previous.Items.Select(item => item.StreamId)
                                : d.Images.GetRecentIds(20);
                            foreach (var fallbackId in fallback)
                            {
                                d.Images.TryGet(fallbackId, out var fallbackMedia);
                                if (fallbackMedia is not null) items.Add(MediaItem(fallbackId, fallbackMedia));
                            }
                        }
                        if (items.Count == 0)
                        {
                            badRequestMessage = "gallery.show has no items and no prior uploads exist for this display";
                            break;
                        }
                        var previousBatchId = previous?.BatchId;
                        // The previous batch continues only while that batch is still active and
                        // the new items are the same stream ids in the same order. Then the batch
                        // indexes, BatchId, ExpectedCount and slideshow position carry over;
                        // otherwise the gallery starts at index 0 as a new set.
                        var continuesBatch = previousBatchId is not null && d.Batches.IsActive(previousBatchId, null) &&
                                             items.Select(item => item.StreamId).SequenceEqual(previous!.Items.Select(item => item.StreamId));
                        if (continuesBatch)
                            for (var i = 0; i < items.Count; i++) items[i].BatchIndex = previous!.Items[i].BatchIndex;
                        var activeIndex = continuesBatch ? previous!.IndexAt(NowMs()) : 0;
                        // An explicit numeric activeIndex overrides either starting point and is
                        // clamped to the list: with 3 items, 9 becomes 2 and -1 becomes 0.
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object &&
                            payload.TryGetProperty("activeIndex", out var requestedIndex) && requestedIndex.ValueKind == JsonValueKind.Number)
                            activeIndex = requestedIndex.GetInt32();
                        activeIndex = Math.Clamp(activeIndex, 0, Math.Max(0, items.Count - 1));
                        var activeId = items[activeIndex].StreamId;
                        // Any mode other than "slideshow", or none at all, gives a collage; a
                        // slideshow starts playing at once.
                        var mode = hasPayload && FindStringProperty(payload, "mode") == "slideshow" ? "slideshow" : "collage";
                        var interval = 8;
                        // The default interval is 8 seconds; a given whole number is clamped, so 1
                        // becomes 3 and 7200 becomes 3600.
                        if (hasPayload && payload.TryGetProperty("intervalSeconds", out var intervalValue) && intervalValue.TryGetInt32(out var intervalSeconds))
                            interval = Math.Clamp(intervalSeconds, 3, 3600);
                        st.Mode = "media";
                        st.Art = null;
                        st.Playback = new PlaybackDto();
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = new GalleryState
                        {
                            Mode = mode,
                            View = mode,
                            Layout = mode,
                            Items = items,
                            ActiveIndex = activeIndex,
                            ActiveStreamId = activeId,
                            Playing = mode == "slideshow",
                            StartedAtMs = NowMs(),
                            IntervalSeconds = interval,
                            BatchId = continuesBatch ? previous!.BatchId : null,
                            ExpectedCount = continuesBatch ? previous!.ExpectedCount : items.Count
                        };
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Opens one gallery photo in focus layout. A stream id is matched exactly and
                    // must still be in the gallery. Without one, a numeric index or activeIndex is
                    // used, activeIndex winning when both are sent because it is read second, and
                    // otherwise the current ActiveIndex. Any position is clamped to the list.
                    case "gallery.openStream":
                    {
                        if (st.Gallery == null || st.Gallery.Items.Count == 0)
                        {
                            badRequestMessage = "gallery.openStream but there is no active gallery";
                            break;
                        }
                        string? requestedId = null;
                        int? requestedPosition = null;
                        if (hasPayload && payload.ValueKind == JsonValueKind.Object)
                        {
                            requestedId = FindStringProperty(payload, "streamId") ?? FindStringProperty(payload, "imageStreamId") ?? FindStringProperty(payload, "id");
                            if (payload.TryGetProperty("index", out var indexValue) && indexValue.ValueKind == JsonValueKind.Number)
                                requestedPosition = indexValue.GetInt32();
                            if (payload.TryGetProperty("activeIndex", out var activeValue) && activeValue.ValueKind == JsonValueKind.Number)
                                requestedPosition = activeValue.GetInt32();
                        }
                        int position;
                        if (!string.IsNullOrWhiteSpace(requestedId))
                        {
                            position = st.Gallery.Items.FindIndex(item => string.Equals(item.StreamId, requestedId, StringComparison.Ordinal));
                            if (position < 0)
                            {
                                badRequestMessage = "The requested photo is no longer available. Choose another photo.";
                                break;
                            }
                        }
                        else
                        {
                            position = requestedPosition ?? st.Gallery.ActiveIndex;
                        }
                        position = Math.Clamp(position, 0, Math.Max(0, st.Gallery.Items.Count - 1));
                        var selected = st.Gallery.Items[position];
                        st.Gallery.ActiveIndex = position;
                        st.Gallery.ActiveStreamId = selected.StreamId;
                        st.Gallery.Playing = false;
                        st.Gallery.Layout = st.Gallery.View = st.Gallery.Mode = "focus";
                        st.Mode = "media";
                        st.Current = new DisplayCurrent(selected.StreamId, selected.Filename, selected.Version, selected.ContentType);
                        var member = d.Pairing.Member(token);
                        // For a paired member and a non-video item, a photo display operation is
                        // published. It carries the client's operationId or a new GUID, the
                        // stream's version, the member id, the pairing's AccessRevision and the
                        // elapsed command time. This record is what the duplicate check at the top
                        // of the update compares against.
                        if (member is not null && selected.ContentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) != true)
                        {
                            DisplayOperations.Publish(st,
                                new DisplayOperationDto(operationId ?? Guid.NewGuid().ToString("N"), "photo", selected.StreamId, selected.Version, member.Id, d.Pairing.AccessRevision, NowMs()),
                                commandWatch.ElapsedMilliseconds);
                        }
                        st.UpdatedAtMs = NowMs();
                        break;
                    }
                    // Owner-only: cancels photo batches and empties the screen, but keeps the
                    // stored images.
                    case "gallery.clear":
                        d.Batches.Cancel();
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.UpdatedAtMs = NowMs();
                        break;
                    // Records the request time, so each fullscreen request carries its own
                    // timestamp.
                    case "fullscreen.request":
                        st.Fullscreen = new FullscreenDto(true, NowMs());
                        st.UpdatedAtMs = NowMs();
                        break;
                    case "fullscreen.clear":
                        st.Fullscreen = new FullscreenDto(false, null);
                        st.UpdatedAtMs = NowMs();
                        break;
                    // The same teardown as the pair/disconnect route, done here inside the state
                    // update.
                    case "pair.disconnect":
                        d.Pairing.Reset();
                        d.Batches.Cancel();
                        d.PrivatePhotos.Close(null);
                        d.Images.ClearAll();
                        d.MusicFiles.ClearAll();
                        d.ClearNetworkBindings();
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.Music = new MusicState();
                        st.Fullscreen = new FullscreenDto(false, null);
                        st.UpdatedAtMs = NowMs();
                        break;
                }
                return st;
            });
            // Expiry wins over a bad-request message. Success returns the command type, the
            // timestamp used and a fresh state snapshot read after the update.
            if (commandExpired) return Error(401, "Pairing expired");
            if (!string.IsNullOrWhiteSpace(badRequestMessage)) return Error(400, badRequestMessage);
            return Data(new { type, ts, state = d.State.Get(), serverNowMs = NowMs() });
        });

        // Accepts one photo or video upload. Multipart bodies carry the file and an optional
        // thumbnail, poster and dimensions. With X-Variant progressive they also carry batch
        // fields and the item is merged into a shared gallery; with deferred the item is only
        // stored; otherwise the display switches to the recent uploads. Everything stored is
        // tracked in staged and removed again on any failure.
        app.MapPost("/api/upload/image", async Task<IResult> (HttpContext ctx, DisplayRegistry reg, GalleryService gallery) =>
        {
            if (PrivatePhotoEndpoints.Enabled(app.Configuration)) return PrivatePhotoEndpoints.LegacyUploadDisabled();
            // The order value is taken at the very start of the request and later handed to
            // Batches.Register together with the batch id.
            var order = MediaBatchSession.NextOrder();
            var progressive = string.Equals(GetHeader(ctx, "X-Variant"), "progressive", StringComparison.OrdinalIgnoreCase);
            var batchId = "";
            var batchIndex = 0;
            var batchTotal = 1;
            var batchLayout = "slideshow";
            var batchInterval = 8;
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token)) return Error(401, "Missing X-LansaZa-Token");
            if (!reg.TryGetByToken(token, out _, out var d)) return Error(401, "Invalid X-LansaZa-Token");
            var denied = EnforceToken(accessMode, d, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            var staged = new List<string>();
            var uploadingMember = d.Pairing.Member(token);
            if (uploadingMember is null) return Error(401, "Pairing expired");
            // Takes one of the display's upload slots; the using block below releases it when the
            // handler exits. While none is free, the request is refused with 429.
            if (!d.Images.TryBeginUpload(out var uploadSlot))
                return Error(429, "This screen is preparing four uploads. Try again after the current transfers finish.");

            // Given to every PutAsync call as the condition for continuing: the pairing must still
            // match and, for progressive uploads, the batch must still be active for this member.
            // A store interrupted this way surfaces as VideoCompatibility.InterruptedException.
            bool Active() => d.Pairing.TokenEquals(token) && (!progressive || d.Batches.IsActive(batchId, uploadingMember.Id));
            // Removes every id stored during this request: main file, preview and poster alike.
            void DiscardStaged()
            {
                foreach (var id in staged) d.Images.Remove(id);
            }

            using (uploadSlot)
            {
                string streamId;
                string filename;
                string contentType;
                try
                {
                    if (ctx.Request.HasFormContentType)
                    {
                        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
                        if (progressive)
                        {
                            batchId = form["batchId"].ToString();
                            // The batch id must be 1 to 80 letters, digits, underscores or
                            // hyphens; the total must be 1 to 20, and the index 0 to total - 1, so
                            // index 5 with total 5 is refused.
                            if (!Regex.IsMatch(batchId, "^[a-zA-Z0-9_-]{1,80}$") ||
                                !int.TryParse(form["index"], out batchIndex) ||
                                !int.TryParse(form["total"], out batchTotal) ||
                                batchTotal < 1 || batchTotal > 20 ||
                                batchIndex < 0 || batchIndex >= batchTotal)
                                return Error(400, "A valid photo batch, index, and total are required");
                            batchLayout = form["layout"] == "collage" ? "collage" : "slideshow";
                            if (int.TryParse(form["intervalSeconds"], out var intervalSeconds))
                                batchInterval = Math.Clamp(intervalSeconds, 3, 3600);
                            // Registration fails when the batch was superseded or the pairing
                            // ended: 409 if the token still pairs, 401 if not.
                            if (!d.Batches.Register(batchId, order, uploadingMember.Id, () => d.Pairing.TokenEquals(token)))
                                return Error(d.Pairing.TokenEquals(token) ? 409 : 401, "This photo batch was superseded or its Remote disconnected");
                        }
                        // The part named "file" is preferred; otherwise the first uploaded part is
                        // taken.
                        var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
                        if (file is null) return Error(400, "No media file provided");
                        if (file.Length > MediaFileStore.MaxFileBytes) return Error(413, "Media exceeds 256 MB");
                        var thumbnail = form.Files.GetFile("thumbnail");
                        if (thumbnail?.Length > 2L * 1024 * 1024) return Error(413, "Photo preview exceeds 2 MB");
                        filename = file.FileName;
                        contentType = file.ContentType;
                        await using (var source = file.OpenReadStream())
                        {
                            streamId = await d.Images.PutAsync(source, contentType, filename, ctx.RequestAborted, true, Active, false);
                            staged.Add(streamId);
                            string? previewId = null;
                            if (thumbnail is not null)
                            {
                                await using var preview = thumbnail.OpenReadStream();
                                previewId = await d.Images.PutAsync(preview, thumbnail.ContentType, "preview.jpg", ctx.RequestAborted, false, Active, true);
                                staged.Add(previewId);
                            }
                            // Dimensions are optional hints. An unparsable value reads as 0, and a
                            // side outside 1 to 20000 or an area over 100,000,000 pixels zeroes
                            // both; for example 12000 × 9000 = 108,000,000 gives 0 × 0.
                            int.TryParse(form["width"], out var width);
                            int.TryParse(form["height"], out var height);
                            if (width < 1 || height < 1 || width > 20000 || height > 20000 || (long)width * height > 100_000_000L)
                                width = height = 0;
                            d.Images.SetPhotoInfo(streamId, width, height, previewId);
                            // A poster is stored as its own item and linked to the main stream.
                            var poster = form.Files.GetFile("poster");
                            if (poster is not null)
                            {
                                await using var posterStream = poster.OpenReadStream();
                                var posterId = await d.Images.PutAsync(posterStream, poster.ContentType, poster.FileName, ctx.RequestAborted, false, Active, true);
                                staged.Add(posterId);
                                d.Images.SetPoster(streamId, posterId);
                            }
                        }
                    }
                    else
                    {
                        // Non-multipart body: the raw request stream is the file. It is named by
                        // X-Filename (default "media") and typed by X-Content-Type, then the
                        // request's Content-Type, then application/octet-stream. Progressive
                        // batches cannot use this path.
                        if (progressive) return Error(400, "Progressive uploads require multipart batch information");
                        filename = GetHeader(ctx, "X-Filename") ?? "media";
                        contentType = GetHeader(ctx, "X-Content-Type") ?? ctx.Request.ContentType ?? "application/octet-stream";
                        streamId = await d.Images.PutAsync(ctx.Request.Body, contentType, filename, ctx.RequestAborted, true, Active, false);
                        staged.Add(streamId);
                    }
                }
                catch (VideoCompatibility.InterruptedException ex)
                {
                    // An interrupted store means the pairing or batch changed mid-transfer: 409 if
                    // the token still pairs, 401 if not.
                    DiscardStaged();
                    return Error(d.Pairing.TokenEquals(token) ? 409 : 401, ex.Message);
                }
                catch (InvalidDataException ex)
                {
                    // Content that the store rejects as invalid data is a 400.
                    DiscardStaged();
                    return Error(400, ex.Message);
                }
                catch
                {
                    // Any other failure still removes the staged items before the exception
                    // propagates.
                    DiscardStaged();
                    throw;
                }

                // Uploader and batch are attached only after the store succeeded. The uploader id
                // is what the per-remote limits and the upgrade endpoint check.
                d.Images.SetUploader(streamId, uploadingMember.Id);
                if (progressive) d.Images.SetBatch(streamId, batchId);
                // The item may have been cleared while the request ran, for example by
                // display.clear. If it is still there, the filename and content type are read back
                // from the stored item rather than taken from the client.
                if (!d.Images.TryGet(streamId, out var uploaded))
                {
                    DiscardStaged();
                    return Error(409, "Media cleared during upload");
                }
                filename = uploaded.Filename;
                contentType = uploaded.ContentType;
                if (!d.Pairing.TokenEquals(token))
                {
                    DiscardStaged();
                    return Error(401, "Pairing expired");
                }

                // Progressive path: adds this item to the display's gallery inside State.Update,
                // creating the gallery from the batch's layout and interval when none exists yet.
                if (progressive)
                {
                    // Groups gallery items by uploader; an item whose media is gone or has no
                    // uploader maps to "".
                    string UploaderOf(GalleryItem item) =>
                        d.Images.TryGet(item.StreamId, out var media) ? media.UploadedByRemoteId ?? "" : "";

                    var rejected = false;
                    d.State.Update(st =>
                    {
                        if (!d.Batches.IsActive(batchId, uploadingMember.Id) || !d.Pairing.TokenEquals(token))
                        {
                            rejected = true;
                            return st;
                        }
                        var now = NowMs();
                        var galleryState = st.Gallery;
                        if (galleryState == null || galleryState.Items.Count == 0)
                        {
                            galleryState = new GalleryState
                            {
                                Mode = batchLayout,
                                Layout = batchLayout,
                                View = batchLayout,
                                Playing = batchLayout == "slideshow",
                                StartedAtMs = now,
                                IntervalSeconds = batchInterval,
                                BatchId = batchId,
                                ExpectedCount = batchTotal
                            };
                            st.Gallery = galleryState;
                            st.Mode = "media";
                            st.Art = null;
                            st.Playback = new PlaybackDto();
                        }
                        // With more than one remote connected, each may hold 15 photos and the
                        // gallery 30; a remote alone may hold 20 in a gallery of 20. When shared,
                        // each uploader's items are first trimmed to its first 15, and the sort
                        // below restores batch order after this regrouping. For example, with two
                        // remotes, one already at 15 is refused while the other at 10 can still
                        // add.
                        var limit = d.Pairing.ConnectedCount > 1 ? 15 : 20;
                        if (limit == 15)
                            galleryState.Items = galleryState.Items.GroupBy(UploaderOf).SelectMany(group => group.Take(15)).ToList();
                        if (galleryState.Items.Count(item => UploaderOf(item) == uploadingMember.Id) >= limit ||
                            galleryState.Items.Count >= (limit == 15 ? 30 : 20))
                        {
                            rejected = true;
                            return st;
                        }
                        // A second item with the same batch index from the same batch is treated
                        // as a repeat and refused.
                        if (galleryState.Items.Any(item => item.BatchIndex == batchIndex &&
                                                            d.Images.TryGet(item.StreamId, out var existing) &&
                                                            existing.BatchId == batchId))
                        {
                            rejected = true;
                            return st;
                        }
                        // Remembers the photo visible before the insert, or the new photo when the
                        // gallery is empty, so that inserting and re-sorting does not change what
                        // is on screen.
                        var visibleId = galleryState.Items.Count == 0 ? streamId : galleryState.Items[galleryState.IndexAt(now)].StreamId;
                        galleryState.Items.Add(MediaItem(streamId, uploaded, batchIndex));
                        // Keeps items in batch order; items without a BatchIndex sort as 0.
                        galleryState.Items.Sort((left, right) => left.BatchIndex.GetValueOrDefault().CompareTo(right.BatchIndex.GetValueOrDefault()));
                        // The number of whole intervals since StartedAtMs while playing, else 0;
                        // for example 50,000 ms at 8 s gives 50000 / 8000 = 6.
                        var elapsedSlides = galleryState.Playing
                            ? Math.Max(0L, now - galleryState.StartedAtMs) / (Math.Clamp(galleryState.IntervalSeconds, 3, 3600) * 1000L)
                            : 0L;
                        var visibleIndex = galleryState.Items.FindIndex(item => item.StreamId == visibleId);
                        // Picks ActiveIndex so that counting elapsedSlides forward from it lands
                        // on the visible photo. C#'s % keeps the sign of the left side, hence
                        // adding Count and taking % again. With 5 items, visibleIndex 1 and 7
                        // elapsed slides: (1 - 7) % 5 = -1, then (-1 + 5) % 5 = 4, and 4 + 7 = 11
                        // wraps back to 1.
                        galleryState.ActiveIndex = (int)(((visibleIndex - elapsedSlides) % galleryState.Items.Count + galleryState.Items.Count) % galleryState.Items.Count);
                        galleryState.ActiveStreamId = visibleId;
                        var visible = galleryState.Items[visibleIndex];
                        // In slideshow layout Current points at the visible photo; a collage
                        // empties it.
                        st.Current = galleryState.Layout == "slideshow"
                            ? new DisplayCurrent(visible.StreamId, visible.Filename, visible.Version, visible.ContentType)
                            : new DisplayCurrent(null, null, 1, null);
                        st.LastCommand = new LastCommand("upload.preview", now);
                        st.LastUpdatedAt = st.UpdatedAtMs = now;
                        return st;
                    });
                    // Any refusal in the update removes what this request stored and reports 409.
                    if (rejected)
                    {
                        DiscardStaged();
                        return Error(409, "Photo limit reached, batch superseded, or this image was already received");
                    }
                    // Only a photo that reached the display state is added to the gallery list.
                    gallery.AddUpload(d.DisplayId, streamId, filename, null, null);
                    return Data(new
                    {
                        streamId,
                        filename,
                        contentType,
                        width = uploaded.Width,
                        height = uploaded.Height,
                        version = uploaded.Version,
                        state = d.State.Get(),
                        serverNowMs = NowMs()
                    });
                }

                // Deferred: the item is stored and listed in the gallery, but what the display
                // shows is left as it is.
                if (string.Equals(GetHeader(ctx, "X-Variant"), "deferred", StringComparison.OrdinalIgnoreCase))
                {
                    gallery.AddUpload(d.DisplayId, streamId, filename, null, null);
                    return Data(new { streamId, filename, contentType, width = uploaded.Width, height = uploaded.Height, version = uploaded.Version });
                }

                // Default path. After rechecking the token inside the update, the display shows
                // nothing when no recent uploads remain, the single item when there is one, and
                // otherwise a collage of up to 20 recent uploads.
                var publicationExpired = false;
                d.State.Update(st =>
                {
                    if (!d.Pairing.TokenEquals(token))
                    {
                        publicationExpired = true;
                        return st;
                    }
                    st.LastCommand = new LastCommand { Type = "upload.image", AtMs = NowMs() };
                    st.LastUpdatedAt = NowMs();
                    var recent = d.Images.GetRecentIds(20);
                    if (recent.Count <= 0)
                    {
                        st.Mode = "idle";
                        st.Current = new DisplayCurrent(null, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.UpdatedAtMs = NowMs();
                        return st;
                    }
                    if (recent.Count == 1)
                    {
                        var onlyId = recent[0];
                        var found = d.Images.TryGet(onlyId, out var onlyMedia);
                        st.Mode = "media";
                        // If that item vanished between GetRecentIds and TryGet, Current still
                        // names its id but has no filename.
                        st.Current = found
                            ? new DisplayCurrent(onlyId, onlyMedia.Filename, onlyMedia.Version, onlyMedia.ContentType)
                            : new DisplayCurrent(onlyId, null, 1, null);
                        st.Gallery = null;
                        st.Art = null;
                        st.UpdatedAtMs = NowMs();
                        return st;
                    }
                    var items = new List<GalleryItem>();
                    foreach (var recentId in recent)
                    {
                        d.Images.TryGet(recentId, out var recentMedia);
                        if (recentMedia is not null) items.Add(MediaItem(recentId, recentMedia));
                    }
                    st.Mode = "media";
                    st.Gallery = new GalleryState
                    {
                        Mode = "collage",
                        View = "collage",
                        Layout = "collage",
                        Items = items,
                        ActiveIndex = 0,
                        ActiveStreamId = items[0].StreamId
                    };
                    st.Current = new DisplayCurrent(null, null, 1, null);
                    st.UpdatedAtMs = NowMs();
                    return st;
                });
                // On expiry the stored items are removed and nothing is listed.
                if (publicationExpired)
                {
                    DiscardStaged();
                    return Error(401, "Pairing expired");
                }
                gallery.AddUpload(d.DisplayId, streamId, filename, null, null);
                return Data(new { streamId, filename, contentType, width = uploaded.Width, height = uploaded.Height, version = uploaded.Version });
            }
        });

        // Replaces a stored item with a new file while keeping its stream id. Only the remote that
        // uploaded it may do so, and not after a manual replacement or once its batch was
        // superseded. StillCurrent plays the role that Active plays in the upload handler. An
        // optional thumbnail is staged first and removed in finally unless ReplaceAsync committed,
        // which also covers the early returns after staging.
        app.MapPost("/api/media/{streamId}/upgrade", async Task<IResult> (HttpContext ctx, string streamId, DisplayRegistry reg) =>
        {
            if (PrivatePhotoEndpoints.Enabled(app.Configuration)) return PrivatePhotoEndpoints.LegacyUploadDisabled();
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token) || !reg.TryGetByToken(token, out _, out var display))
                return Error(401, "Pair with a Display first");
            var denied = EnforceToken(accessMode, display, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            if (!display.Images.TryGet(streamId, out var existing)) return Error(404, "Media not found");
            var upgradingMember = display.Pairing.Member(token);
            if (upgradingMember is null) return Error(401, "Pairing expired");
            if (existing.UploadedByRemoteId != upgradingMember.Id) return Error(403, "Only the uploading Remote can replace this photo");
            if (existing.ManuallyReplaced) return Error(409, "This photo was replaced. Its earlier quality upload was cancelled.");
            var existingBatchId = existing.BatchId;
            if (existingBatchId is not null && !display.Batches.IsActive(existingBatchId, null))
                return Error(409, "This photo batch was superseded");
            if (!ctx.Request.HasFormContentType) return Error(400, "A multipart media file is required");
            if (!display.Images.TryBeginUpload(out var uploadSlot))
                return Error(429, "This screen is preparing four uploads. Try again after the current transfers finish.");

            bool StillCurrent() => display.Pairing.TokenEquals(token) &&
                                   (existing.BatchId == null || display.Batches.IsActive(existing.BatchId, upgradingMember.Id));

            using (uploadSlot)
            {
                string? stagedThumbnail = null;
                var committed = false;
                try
                {
                    var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
                    var file = form.Files.GetFile("file");
                    if (file is null) return Error(400, "Media file required");
                    if (file.Length > MediaFileStore.MaxFileBytes) return Error(413, "Media exceeds 256 MB");
                    var thumbnail = form.Files.GetFile("thumbnail");
                    if (thumbnail is not null && thumbnail.Length > 2L * 1024 * 1024) return Error(413, "Photo preview exceeds 2 MB");
                    if (thumbnail is not null)
                    {
                        await using var preview = thumbnail.OpenReadStream();
                        stagedThumbnail = await display.Images.PutAsync(preview, thumbnail.ContentType, "preview.jpg", ctx.RequestAborted, false, StillCurrent, true);
                        // ValidateThumbnail is given the staged id right after storing.
                        display.Images.ValidateThumbnail(stagedThumbnail);
                    }
                    int.TryParse(form["width"], out var width);
                    int.TryParse(form["height"], out var height);
                    if (width < 1 || height < 1 || width > 20000 || height > 20000 || (long)width * height > 100_000_000L)
                        width = height = 0;
                    if (!display.Pairing.TokenEquals(token)) return Error(401, "Pairing expired");
                    await using var source = file.OpenReadStream();
                    // existing.Version, read before the upload started, is passed along with the
                    // new file. A missing item surfaces from ReplaceAsync as KeyNotFoundException
                    // and becomes 409.
                    var upgraded = await display.Images.ReplaceAsync(streamId, source, file.FileName, width, height, stagedThumbnail, ctx.RequestAborted, StillCurrent, existing.Version, false);
                    // From here the staged thumbnail belongs to the replaced item, so finally must
                    // not remove it.
                    committed = true;
                    display.State.Update(state =>
                    {
                        // The state is touched only if the token still pairs and the stored item
                        // still carries the version just written; if another replacement landed in
                        // between, the state is left for that one.
                        if (!display.Pairing.TokenEquals(token) || !display.Images.TryGet(streamId, out var latest) || latest.Version != upgraded.Version)
                            return state;
                        // Brings the current item and every gallery entry with this stream id up
                        // to the new version, type, name and size.
                        if (state.Current.ImageStreamId == streamId)
                            state.Current = new DisplayCurrent(streamId, upgraded.Filename, upgraded.Version, upgraded.ContentType);
                        if (state.Gallery is { } galleryState)
                        {
                            foreach (var galleryItem in galleryState.Items.Where(candidate => candidate.StreamId == streamId))
                            {
                                galleryItem.Version = upgraded.Version;
                                galleryItem.ContentType = upgraded.ContentType;
                                galleryItem.Filename = upgraded.Filename;
                                galleryItem.W = upgraded.Width;
                                galleryItem.H = upgraded.Height;
                            }
                        }
                        state.LastCommand = new LastCommand("media.upgrade", NowMs());
                        state.LastUpdatedAt = state.UpdatedAtMs = NowMs();
                        return state;
                    });
                    return Data(new
                    {
                        streamId,
                        version = upgraded.Version,
                        width = upgraded.Width,
                        height = upgraded.Height,
                        contentType = upgraded.ContentType,
                        filename = upgraded.Filename,
                        state = display.State.Get(),
                        serverNowMs = NowMs()
                    });
                }
                catch (VideoCompatibility.InterruptedException ex)
                {
                    return Error(display.Pairing.TokenEquals(token) ? 409 : 401, ex.Message);
                }
                catch (InvalidDataException ex)
                {
                    return Error(400, ex.Message);
                }
                catch (KeyNotFoundException ex)
                {
                    return Error(409, ex.Message);
                }
                finally
                {
                    if (!committed && stagedThumbnail != null) display.Images.Remove(stagedThumbnail);
                }
            }
        });

        // Metadata lookup that needs no token: the first display whose image store holds the
        // stream id answers. Outside open mode, the caller must be in the same or an adjacent LAN
        // block as the display's paired remote IP, or as the display's own seen IP when no remote
        // IP is recorded. An unknown address on either side is refused.
        app.MapGet("/api/media/{streamId}", (HttpContext ctx, string streamId, DisplayRegistry reg) =>
        {
            ctx.Response.Headers.CacheControl = "no-store";
            var clientIp = GetClientIp(ctx);
            foreach (var id in reg.GetKnownDisplayIds())
            {
                var display = reg.GetOrCreate(id);
                if (!display.Images.TryGet(streamId, out var media)) continue;
                if (!ctx.RequestServices.GetRequiredService<ScreenPlanStore>().Allows(id))
                    return Error(402, "This screen's paid slot is inactive.");
                IPAddress.TryParse(display.PairedClientIp ?? display.DisplaySeenIp, out var boundIp);
                if (accessMode != "open" && (boundIp is null || clientIp is null || !SameOrAdjacentLanBlock(boundIp, clientIp)))
                    return Error(403, "Media belongs to another network");
                return Data(new
                {
                    streamId,
                    filename = media.Filename,
                    contentType = media.ContentType,
                    length = media.Length,
                    posterStreamId = media.PosterStreamId,
                    version = media.Version,
                    width = media.Width,
                    height = media.Height
                });
            }
            return Results.NotFound();
        });

        // Streams stored bytes. Displays are searched with "default" first; thumbnail=true swaps
        // in the item's preview. Open mode serves at once. Otherwise the client IP must be known
        // and share a LAN block with the paired remote's IP, falling back to the display's seen IP
        // when no paired IP parses.
        app.MapGet("/api/stream/image/{streamId}", IResult (HttpContext ctx, string streamId, DisplayRegistry reg) =>
        {
            if (string.IsNullOrWhiteSpace(streamId)) return Results.NotFound();
            var clientIp = GetClientIp(ctx);
            foreach (var id in KnownDisplayIds(reg))
            {
                var display = reg.GetOrCreate(id);
                if (!display.Images.TryGet(streamId, out var media)) continue;
                if (!ctx.RequestServices.GetRequiredService<ScreenPlanStore>().Allows(id))
                    return Error(402, "This screen's paid slot is inactive.");
                if (ctx.Request.Query["thumbnail"] == "true") media = display.Images.Preview(media);
                if (accessMode == "open") return MediaFileStore.Serve(media, ctx);
                if (clientIp is null) return Error(403, "Cannot determine client IP");
                IPAddress? boundIp = null;
                if (!string.IsNullOrWhiteSpace(display.PairedClientIp) && IPAddress.TryParse(display.PairedClientIp, out var pairedIp))
                    boundIp = pairedIp;
                else if (!string.IsNullOrWhiteSpace(display.DisplaySeenIp) && IPAddress.TryParse(display.DisplaySeenIp, out var seenIp))
                    boundIp = seenIp;
                // With neither address recorded, the display has not checked in, so nothing is
                // served.
                if (boundIp is null) return Error(403, "Display has not checked in yet (binding missing)");
                if (!SameOrAdjacentLanBlock(boundIp, clientIp))
                    return Error(403, "LAN-only: image stream restricted to the Display's network/router");
                return MediaFileStore.Serve(media, ctx);
            }
            return Results.NotFound();
        });

        ArtReviewEndpoints.MapArtReview(app);
        ArtPreparationEndpoints.MapArtPreparation(app, accessMode);
        DisplayOperations.MapDisplayOperations(app, accessMode);

        // Each provider is reported as enabled only when it is enabled and its id also passes the
        // review setting; with creates a modified copy of each record.
        app.MapGet("/api/art/providers", (ArtCatalogService art) =>
            Data(art.Providers.Status.Select(provider => provider with { Enabled = provider.Enabled && art.Reviews.ProviderEnabled(provider.Id) })));

        app.MapGet("/api/art/artists", (ArtCatalogService art) => Data(art.Artists()));

        // Explore defaults to page 1 with 8 items over all categories and orientations; argument
        // errors thrown by the service become 400.
        app.MapGet("/api/explore", (HttpContext ctx, ArtCatalogService art) =>
        {
            var query = ctx.Request.Query;
            try
            {
                ctx.Response.Headers.CacheControl = "no-store";
                return Data(art.Explore(
                    query["q"].ToString(),
                    query["category"].FirstOrDefault() ?? "all",
                    query["orientation"].FirstOrDefault() ?? "all",
                    query["favorites"].FirstOrDefault(),
                    int.TryParse(query["page"], out var page) ? page : 1,
                    int.TryParse(query["pageSize"], out var pageSize) ? pageSize : 8,
                    ctx.RequestAborted));
            }
            catch (ArgumentException ex)
            {
                return Error(400, ex.Message);
            }
        });

        // The page is at least 1, and the page size falls back to 24 when missing or not positive.
        // Source failures map to 503 with a message pointing to the featured collection, and
        // timeouts or aborts that surface as OperationCanceledException do too.
        app.MapGet("/api/art/catalog", async (HttpContext ctx, ArtCatalogService art) =>
        {
            try
            {
                var query = ctx.Request.Query;
                int.TryParse(query["page"], out var page);
                int.TryParse(query["pageSize"], out var pageSize);
                return Data(await art.SearchAsync(
                    query["q"],
                    query["source"],
                    Math.Max(1, page),
                    ctx.RequestAborted,
                    query["artists"],
                    pageSize > 0 ? pageSize : 24,
                    new ArtScreenFilter(query["screen"].FirstOrDefault() ?? "all", query["quality"].FirstOrDefault() ?? "any"),
                    query["category"].FirstOrDefault() ?? "all",
                    query["creator"].FirstOrDefault()));
            }
            catch (ArgumentException ex)
            {
                return Error(400, ex.Message);
            }
            catch (InvalidDataException)
            {
                return Error(503, "The museum returned invalid or unavailable metadata. Try the featured collection.");
            }
            catch (HttpRequestException)
            {
                return Error(503, "The museum is temporarily unavailable. The featured classics collection is still available.");
            }
            catch (JsonException)
            {
                return Error(503, "The museum returned an unavailable response. Try the featured classics collection.");
            }
            catch (OperationCanceledException)
            {
                return Error(503, "The art source timed out. Please retry.");
            }
        });

        // Serves an artwork image file after ArtImageAccess approves the caller. edge is the size
        // requested from ImageAsync: missing or non-positive gives 3840, and other values are
        // clamped to 256..7680, so 100 becomes 256 and 10000 becomes 7680.
        app.MapGet("/api/art/image/{id}", async Task<IResult> (HttpContext ctx, string id, ArtCatalogService art, DisplayRegistry registry, ScreenPlanStore plans) =>
        {
            try
            {
                var denied = ArtImageAccess.Authorize(ctx, registry, plans, accessMode);
                if (denied is not null) return denied;
                var work = await art.GetAsync(id, ctx.RequestAborted);
                if (work is null) return Error(404, "Verified artwork not found");
                int.TryParse(ctx.Request.Query["edge"], out var edge);
                var path = await art.ImageAsync(work, ctx.Request.Query["thumbnail"] == "true", ctx.RequestAborted, Math.Clamp(edge > 0 ? edge : 3840, 256, 7680));
                ctx.Response.Headers.CacheControl = "private,no-store";
                ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
                // The file is opened with FileShare.Delete so the cache can remove it while it is
                // being sent, and Results.File disposes the stream when the response ends. A file
                // that is gone before opening becomes the 503 below.
                return Results.File(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete), ArtCatalogService.ImageMime(path));
            }
            catch (HttpRequestException)
            {
                return Error(503, "The artwork image could not be loaded from its source. Please retry.");
            }
            catch (JsonException)
            {
                return Error(503, "The museum record is temporarily unavailable.");
            }
            catch (InvalidDataException ex)
            {
                return Error(400, ex.Message);
            }
            catch (OperationCanceledException)
            {
                return Error(503, "The artwork download timed out. Please retry.");
            }
            catch (FileNotFoundException)
            {
                return Error(503, "The artwork cache changed. Please retry.");
            }
        });

        // Puts artworks on the display or controls the art already shown. Show and slideshow first
        // reserve a pending art display operation under the client's operation id, so a retry with
        // the same id returns the current state instead of loading twice. The works are then
        // fetched from the catalog outside any state update, and a final State.Update applies the
        // change only if that operation is still the pending one. Other actions need art mode to
        // be active already.
        app.MapPost("/api/art/display", async Task<IResult> (HttpContext ctx, DisplayRegistry registry, ArtCatalogService catalog) =>
        {
            var token = GetToken(ctx);
            if (string.IsNullOrEmpty(token) || !registry.TryGetByToken(token, out _, out var display))
                return Error(401, "Pair with a Display first");
            var denied = EnforceToken(accessMode, display, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            ArtRequest? request;
            try
            {
                request = await ctx.Request.ReadFromJsonAsync<ArtRequest>(ctx.RequestAborted);
            }
            catch (JsonException)
            {
                return Error(400, "Invalid art request");
            }
            if (request is null) return Error(400, "Art request required");
            if (request.BackgroundColor != null && !PresentationDto.ValidBackgroundColor(request.BackgroundColor))
                return Error(400, "Choose an art background color in #RRGGBB format");
            if (request.LabelStyle != null && !request.LabelStyle.Valid())
                return Error(400, "Choose valid artwork label settings");
            var action = request.Action ?? "show";
            // The accepted actions; stop clears the art and is limited to the owner.
            if (action is not ("show" or "next" or "play" or "stop" or "slideshow" or "previous" or "settings" or "pause"))
                return Error(400, "Unknown art action");
            if (action == "stop" && !display.Pairing.IsOwner(token))
                return Error(403, "Only the principal Remote can clear the Display");
            if (request.OperationId != null && !DisplayOperations.ValidId(request.OperationId))
                return Error(400, "Invalid operation ID");
            var operationWatch = Stopwatch.StartNew();
            DisplayOperationDto? operation = null;

            // Returns an error and, when an operation was reserved, marks that operation failed
            // with "command-failed".
            IResult Fail(int status, string message)
            {
                if (operation is not null)
                {
                    display.State.Update(state =>
                    {
                        DisplayOperations.Fail(state, operation.Id, "command-failed");
                        return state;
                    });
                }
                return Error(status, message);
            }

            if (action is "show" or "slideshow")
            {
                var selection = request.Ids;
                // Requires 1 to 100 ids, none blank; duplicates are allowed here and collapsed
                // when fetching.
                if (selection is not { Length: >= 1 and <= 100 } || selection.Any(string.IsNullOrWhiteSpace))
                    return Error(400, "Choose 1 to 100 artworks");
                var member = display.Pairing.Member(token);
                if (member is null) return Error(401, "Pairing expired");
                var operationKey = request.OperationId ?? Guid.NewGuid().ToString("N");
                var duplicate = false;
                var conflict = false;
                var requestExpired = false;
                display.State.Update(state =>
                {
                    if (!display.Pairing.TokenEquals(token))
                    {
                        requestExpired = true;
                        return state;
                    }
                    // Same operation id again: a different member, a non-art kind or a different
                    // first work is a conflict (409); otherwise it is a retry and gets the current
                    // state.
                    if (state.DisplayOperation?.Id == operationKey)
                    {
                        duplicate = true;
                        conflict = state.DisplayOperation.MemberId != member.Id ||
                                   state.DisplayOperation.Kind != "art" ||
                                   state.DisplayOperation.TargetId != selection[0];
                        return state;
                    }
                    // The new operation records the first selected work, the member, the pairing's
                    // AccessRevision and the visual shown before, as given by
                    // DisplayOperations.VisualKey.
                    operation = new DisplayOperationDto(operationKey, "art", selection[0], 1, member.Id, display.Pairing.AccessRevision, NowMs())
                    {
                        PreviousVisual = DisplayOperations.VisualKey(state)
                    };
                    state.DisplayOperation = operation;
                    return state;
                });
                if (requestExpired) return Error(401, "Pairing expired");
                if (conflict) return Error(409, "This operation ID is already in use");
                if (duplicate) return Data(new { state = display.State.Get(), serverNowMs = NowMs() });
            }

            var works = new List<ArtWork>();
            if (action is "show" or "slideshow")
            {
                if (request.Ids == null || request.Ids.Length is < 1 or > 100)
                    return Fail(400, "Choose 1 to 100 artworks");
                try
                {
                    // Distinct removes repeated ids, so ["a", "a"] loads one work. Any id the
                    // catalog cannot return fails the whole request, and catalog errors go through
                    // Fail, leaving the current art on screen.
                    foreach (var workId in request.Ids.Distinct())
                    {
                        if (string.IsNullOrWhiteSpace(workId)) return Fail(400, "Artwork ID required");
                        var work = await catalog.GetAsync(workId, ctx.RequestAborted);
                        if (work is null) return Fail(400, "An artwork is unavailable or is not verified for reuse");
                        works.Add(work);
                    }
                }
                catch (HttpRequestException)
                {
                    return Fail(503, "The artwork source is temporarily unavailable. Your display was kept.");
                }
                catch (JsonException)
                {
                    return Fail(503, "The museum record is temporarily unavailable. Your display was kept.");
                }
                catch (InvalidDataException ex)
                {
                    return Fail(400, ex.Message);
                }
                catch (OperationCanceledException)
                {
                    return Fail(503, "The artwork download timed out. Your display was kept.");
                }
            }

            var focusViews = request.FocusViews;
            // Saved focus views: at most 100, each valid, and no work id twice.
            if (focusViews != null &&
                (focusViews.Length > 100 ||
                 focusViews.Any(view => view is null || !view.Valid()) ||
                 focusViews.Select(view => view.WorkId).Distinct().Count() != focusViews.Length))
                return Fail(400, "Invalid saved art focus");

            if (!display.Pairing.TokenEquals(token)) return Error(401, "Pairing expired. Pair again.");

            string? selectionError = null;
            var pairingExpired = false;
            display.State.Update(state =>
            {
                if (!display.Pairing.TokenEquals(token))
                {
                    pairingExpired = true;
                    return state;
                }
                // If another request replaced this operation, or it is no longer pending, the
                // selection is dropped with 409.
                if (operation is not null &&
                    (state.DisplayOperation?.Id != operation.Id || !DisplayOperations.Pending(state.DisplayOperation)))
                {
                    selectionError = "Another selection replaced this request";
                    return state;
                }
                // Focus views must name works in the new selection for show and slideshow, or in
                // the current art for settings; other actions may not carry them.
                var focusItems = action is "show" or "slideshow" ? works : state.Art?.Items;
                var views = request.FocusViews;
                if (views is { Length: > 0 } &&
                    (action is not ("show" or "slideshow" or "settings") ||
                     focusItems == null ||
                     views.Any(view => !focusItems.Any(work => work.Id == view.WorkId))))
                {
                    selectionError = "Saved focus must belong to the selected artwork";
                    return state;
                }
                var now = NowMs();
                if (action is "show" or "slideshow")
                {
                    // Showing art cancels any photo batch still uploading and replaces media and
                    // gallery with a new art state. It plays only for a slideshow of more than one
                    // work, and the interval is clamped to 5..3600 seconds, so 2 becomes 5.
                    display.Batches.Cancel();
                    state.Mode = "art";
                    state.Current = new DisplayCurrent(null, null, 1, null);
                    state.Gallery = null;
                    state.Art = new ArtState
                    {
                        Items = works,
                        StartedAtMs = now,
                        Playing = action == "slideshow" && works.Count > 1,
                        IntervalSeconds = Math.Clamp(request.IntervalSeconds, 5, 3600),
                        ShowCaption = request.ShowCaption
                    };
                    state.Art.SetAppearance(request);
                    if (request.LeaveGalleryWall && state.GalleryWalls.TryGetValue("art", out var wall)) wall.Enabled = false;
                    // Publishing marks this operation as applied, together with the time taken
                    // since the request began.
                    if (operation is not null) DisplayOperations.Publish(state, operation, operationWatch.ElapsedMilliseconds);
                }
                else if (state.Art is { } current && state.Mode == "art")
                {
                    // Freezes the work showing now and restarts the timer before moving. Next and
                    // previous wrap as in the photo gallery, and play starts only for more than
                    // one work.
                    current.ActiveIndex = current.IndexAt(now);
                    current.StartedAtMs = now;
                    if (action == "next") current.ActiveIndex = (current.ActiveIndex + 1) % current.Items.Count;
                    if (action == "previous") current.ActiveIndex = (current.ActiveIndex + current.Items.Count - 1) % current.Items.Count;
                    if (action == "pause") current.Playing = false;
                    // Stop removes the art and idles the display; the focus views below are then
                    // skipped because state.Art is null.
                    if (action == "stop")
                    {
                        state.Art = null;
                        state.Mode = "idle";
                    }
                    if (action == "play") current.Playing = current.Items.Count > 1;
                    if (action == "settings")
                    {
                        current.IntervalSeconds = Math.Clamp(request.IntervalSeconds, 5, 3600);
                        current.ShowCaption = request.ShowCaption;
                        current.SetAppearance(request);
                    }
                }
                else
                {
                    selectionError = "Choose an artwork first";
                    return state;
                }
                // Applied last: Automatic views drop a saved focus, and the others replace it by
                // work id.
                if (request.FocusViews != null && state.Art is { } focusArt)
                {
                    foreach (var view in request.FocusViews)
                    {
                        if (view.Automatic) focusArt.FocusViews.Remove(view.WorkId);
                        else focusArt.FocusViews[view.WorkId] = view;
                    }
                }
                state.LastCommand = new LastCommand("art." + action, now);
                state.LastUpdatedAt = now;
                state.UpdatedAtMs = now;
                return state;
            });

            // Timing is logged only in development.
            if (app.Environment.IsDevelopment() && operation is not null)
                app.Logger.LogDebug("Display operation {OperationId} API {ApiMs}ms", operation.Id, operationWatch.ElapsedMilliseconds);

            // Expiry and selection errors go through Fail, so a reserved operation is marked
            // failed as well.
            return pairingExpired
                ? Fail(401, "Pairing expired")
                : selectionError == null
                    ? Data(new { state = display.State.Get(), serverNowMs = NowMs() })
                    : Fail(409, selectionError);
        });

        MusicEndpoints.MapLansaZaMusic(app);

        // Reports how many more photos this remote may add, using the same 15-or-20 limit as
        // progressive upload and counting only gallery items it uploaded. For example, a limit of
        // 20 with 7 used leaves 13, and the result never drops below 0. availableBytes comes from
        // the display's image store.
        app.MapGet("/api/media/capacity", (HttpContext ctx, DisplayRegistry registry) =>
        {
            var token = GetToken(ctx);
            if (string.IsNullOrWhiteSpace(token) || !registry.TryGetByToken(token, out _, out var display))
                return Error(401, "Pair first");
            var denied = EnforceToken(accessMode, display, GetClientIp(ctx), token);
            if (denied is not null) return denied;
            var member = display.Pairing.Member(token);
            if (member is null) return Error(401, "Pair first");
            var limit = display.Pairing.ConnectedCount > 1 ? 15 : 20;
            var items = display.State.Get().Gallery?.Items ?? new List<GalleryItem>();
            var used = items.Count(item => display.Images.TryGet(item.StreamId, out var media) && media.UploadedByRemoteId == member.Id);
            ctx.Response.Headers.CacheControl = "no-store";
            return Data(new { remaining = Math.Max(0, limit - used), limit, availableBytes = display.Images.AvailableBytes });
        });

        SpotifyEndpoints.MapLansaZaSpotify(app);
        LiveAudioEndpoints.MapLansaZaLiveAudio(app);
        ProviderMusic.MapLansaZaProviderMusic(app);

        // Blocks until shutdown, when the stopping hook registered above runs.
        app.Run();
    }

    // ---- Helpers -------------------------------------------------------------
    internal static IResult Data(object? data = null) => Results.Json(new { ok = true, data });
    /// <summary>
    /// Mirrors Data's envelope with ok false and a message, under the given status code; the
    /// handlers here use it for every failure they report.
    /// </summary>
    internal static IResult Error(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);
    /// <summary>
    /// Pairs a remote as owner by the six-digit code shown on a display. Screen-plan accounts are
    /// resolved and, unless the request is from loopback, must arrive over HTTPS. The body may
    /// narrow the search to one display by discovery id or plan screen id. The first display whose
    /// saved code matches, whose network matches in non-open modes and whose claim succeeds gets a
    /// new token; a claim reporting 404 moves on to the next display.
    /// </summary>
    internal static async Task<IResult> PairByCode(HttpContext ctx, DisplayRegistry reg, string accessMode)
    {
        var plans = ctx.RequestServices.GetRequiredService<ScreenPlanStore>();
        var hasAccount = ctx.Request.Headers.ContainsKey("X-LansaZa-Account");
        // The account is resolved before the HTTPS check, but nothing uses it unless that check
        // passes.
        var account = plans.Enabled && hasAccount ? ScreenPlanEndpoints.Account(ctx, plans) : null;
        if (plans.Enabled && hasAccount && !ctx.Request.IsHttps && !ScreenPlanEndpoints.IsLoopback(ctx)) return Error(403, "Screen plans require HTTPS.");
        if (plans.Enabled && hasAccount && account is null) return Error(401, "Enter your screen plan recovery key.");
        using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return Error(400, "Invalid code (must be 6 digits)");
        var code = ApiHelpers.TryGetString(root, "code");
        var label = ApiHelpers.TryGetString(root, "label");
        string? planScreenId = null;
        // When an account is present, planScreenId must be a string of 1 to 80 characters, and
        // anything else under that name is a 400; without an account the field is ignored.
        if (account is not null && root.TryGetProperty("planScreenId", out var requestedId) &&
            requestedId.ValueKind == JsonValueKind.String &&
            requestedId.GetString() is { Length: > 0 and <= 80 } v) planScreenId = v;
        else if (account is not null && root.TryGetProperty("planScreenId", out _)) return Error(400, "Invalid plan screen.");
        string? selectedId = null;
        if (root.TryGetProperty("discoveryId", out var idValue))
        {
            // discoveryId, when sent, must be exactly 32 hexadecimal characters; it is matched
            // against each display's Presence.Id.
            if (idValue.ValueKind != JsonValueKind.String ||
                idValue.GetString() is not { Length: 32 } id ||
                !id.All(Uri.IsHexDigit))
                return Error(400, "Invalid selected Display");
            selectedId = id;
        }
        // Keeps only the digits, so " 123-456 " becomes "123456"; anything that is not six digits
        // afterwards is refused. The saved code is normalised the same way before comparing.
        code = new string((code ?? "").Trim().Where(char.IsDigit).ToArray());
        if (code.Length != 6) return Error(400, "Invalid code (must be 6 digits)");
        var remoteIp = GetClientIp(ctx);
        if (remoteIp is null) return Error(403, "Cannot determine client IP");
        // "default" is tried first, then the other known displays.
        foreach (var displayId in KnownDisplayIds(reg))
        {
            var d = reg.GetOrCreate(displayId);
            if (selectedId is not null && d.Presence.Id != selectedId) continue;
            if (planScreenId is not null && d.DisplayId != planScreenId) continue;
            var state = d.State.Get();
            var savedCode = state.Pair?.Code?.Trim() ?? "";
            var normalizedCode = new string(savedCode.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(normalizedCode) || normalizedCode != code) continue;
            string tokenNew;
            // Outside open mode, the display must have reported a parseable IP and the remote must
            // be in the same or an adjacent LAN block. These errors return at once rather than
            // trying other displays.
            if (accessMode != "open")
            {
                var displaySeen = d.DisplaySeenIp;
                if (string.IsNullOrWhiteSpace(displaySeen) || !IPAddress.TryParse(displaySeen!, out var displayIp))
                    return Error(403, "Display has not checked in yet (open Display and refresh)");
                if (!SameOrAdjacentLanBlock(displayIp, remoteIp))
                    return Error(403, "LAN-only: Remote must be on the same network/router as the Display");
            }
            // The token is tok_, then the current Unix time in milliseconds, then a GUID as 32
            // digits without hyphens.
            tokenNew = $"tok_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid():N}";
            // With plans on, plans.Claim wraps TryClaimOwner and returns a status; without plans,
            // success is 200 and failure 404. A 402 gets the no-free-slots message, and any other
            // status apart from 200 and 404 gets the sign-in message.
            var claim = plans.Enabled
                ? plans.Claim(account?.Id, d.DisplayId, d.Presence.Name, () => d.Pairing.TryClaimOwner(code, tokenNew, label, remoteIp.ToString()))
                : d.Pairing.TryClaimOwner(code, tokenNew, label, remoteIp.ToString()) ? 200 : 404;
            if (claim is not (200 or 404))
                return Error(claim, claim == 402
                    ? "Your plan has no available screen slots."
                    : "Sign in to the plan that owns this screen.");
            if (claim == 404) continue;
            // The remote's IP becomes the display's paired IP, the address the media endpoints
            // compare against first; the state is then set to idle with art removed.
            d.SetPairedClientIp(remoteIp.ToString());
            d.State.Update(s => { s.LastCommand = new LastCommand { Type = "pair.set", AtMs = NowMs() }; s.Mode = "idle"; s.Art = null; s.UpdatedAtMs = NowMs(); s.LastUpdatedAt = s.UpdatedAtMs; return s; });
            return Results.Json(new { ok = true, token = tokenNew, displayId = d.DisplayId, role = "owner" });
        }
        return Error(404, "Code not found (make sure Display is open and code is visible)");
    }
    /// <summary>
    /// The current Unix time in milliseconds, the clock used for every timestamp written to state
    /// here.
    /// </summary>
    internal static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Copies name, size, version and type from a stored item; batchIndex stays null for galleries
    /// that are not built from a batch.
    /// </summary>
    internal static GalleryItem MediaItem(string id, MediaFileStore.ImageItem media, int? batchIndex = null) =>
        new() { StreamId = id, Filename = media.Filename, W = media.Width, H = media.Height, Version = media.Version, ContentType = media.ContentType, BatchIndex = batchIndex };
    /// <summary>
    /// Passes the accessMode, display, client IP and token to RemoteAuthorization.EnforceTokenIp; a
    /// non-null result is the error the handler returns.
    /// </summary>
    internal static IResult? EnforceToken(string accessMode, DisplayRegistry.DisplayContext d, IPAddress? clientIp, string? token = null) =>
        RemoteAuthorization.EnforceTokenIp(accessMode, d, clientIp, token);

    internal static IPAddress? GetClientIp(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is null) return null;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip;
    }

    internal static bool IsPrivateOrLocalIp(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;

        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal) return true;
            var b = ip.GetAddressBytes();
            // Masking the lowest bit of the first byte matches both 0xFC and 0xFD, the fc00::/7
            // unique-local range.
            return (b[0] & 0xFE) == 0xFC;
        }

        return false;
    }

    /// <summary>
    /// Decides whether two addresses look like the same network. A display address outside the
    /// private and local ranges matches only the identical address.
    /// </summary>
    internal static bool SameOrAdjacentLanBlock(IPAddress displaySeenIp, IPAddress remoteIp)
    {
        if (IsPrivateOrLocalIp(displaySeenIp))
        {
            if (!IsPrivateOrLocalIp(remoteIp)) return false;
            // A loopback address is this server's own machine, whose LAN block is not known here.
            if (IPAddress.IsLoopback(displaySeenIp) || IPAddress.IsLoopback(remoteIp)) return true;
            // IPv4 addresses share a /24 block or sit in the next one (192.168.0.x and 192.168.1.x);
            // IPv6 addresses share a /64.
            var mapped = displaySeenIp.MapToIPv6();
            var v4 = mapped.IsIPv4MappedToIPv6;
            var display = mapped.GetAddressBytes();
            var remote = remoteIp.MapToIPv6().GetAddressBytes();
            return display.AsSpan(0, v4 ? 14 : 8).SequenceEqual(remote.AsSpan(0, v4 ? 14 : 8)) && (!v4 || Math.Abs(display[14] - remote[14]) <= 1);
        }
        // Exact textual match, for example the same public address on both sides.
        return string.Equals(displaySeenIp.ToString(), remoteIp.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the trimmed header value, or null when the header is absent or blank.
    /// </summary>
    internal static string? GetHeader(HttpContext ctx, string name)
    {
        if (!ctx.Request.Headers.TryGetValue(name, out var v)) return null;
        var s = v.ToString();
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>
    /// The header wins; the token query parameter is the fallback, which the thumbnail and redirect
    /// URLs built above rely on.
    /// </summary>
    internal static string? GetToken(HttpContext ctx)
    {
        var hdr = GetHeader(ctx, "X-LansaZa-Token");
        if (!string.IsNullOrWhiteSpace(hdr)) return hdr;
        if (ctx.Request.Query.TryGetValue("token", out var q) && !string.IsNullOrWhiteSpace(q)) return q.ToString().Trim();
        return null;
    }

    /// <summary>
    /// Returns a string property's value; a non-string property returns its raw JSON text, so the
    /// number 42 comes back as "42". A non-object or a missing property gives null.
    /// </summary>
    internal static string? FindStringProperty(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (!obj.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    /// <summary>
    /// Requires the display id header, which GetHeader has already trimmed.
    /// </summary>
    internal static bool RequireDisplayIdHeader(HttpContext ctx, out string displayId, out string err)
    {
        displayId = "";
        err = "";
        var d = GetHeader(ctx, "X-LansaZa-DisplayId");
        if (string.IsNullOrWhiteSpace(d)) { err = "Missing X-LansaZa-DisplayId"; return false; }
        displayId = d.Trim();
        return true;
    }

    /// <summary>
    /// Accepts the secret under either header spelling.
    /// </summary>
    internal static bool TryGetDisplaySecret(HttpContext ctx, out string secret, out string err)
    {
        secret = "";
        err = "";
        var s = GetHeader(ctx, "X-LansaZa-DisplaySecret") ?? GetHeader(ctx, "X-LansaZa-Display-Secret");
        if (string.IsNullOrWhiteSpace(s)) { err = "Missing X-LansaZa-DisplaySecret"; return false; }
        secret = s.Trim();
        return true;
    }

    /// <summary>
    /// Authenticates a display by its id and secret headers: both must be present, and SecretEquals
    /// must accept the secret for that id's context. display is set only on success.
    /// </summary>
    internal static bool TryGetDisplayContext(HttpContext ctx, DisplayRegistry reg, out string displayId, out DisplayRegistry.DisplayContext display, out string err)
    {
        displayId = "";
        display = null!;
        err = "";
        if (!RequireDisplayIdHeader(ctx, out displayId, out err)) return false;
        if (!TryGetDisplaySecret(ctx, out var secret, out err)) return false;

        var candidate = reg.GetOrCreate(displayId);
        if (!candidate.SecretEquals(secret))
        {
            err = "Invalid X-LansaZa-DisplaySecret";
            return false;
        }

        display = candidate;
        return true;
    }

    /// <summary>
    /// Yields "default" first whether or not the registry reports it, then every other id once;
    /// callers pass each id to GetOrCreate.
    /// </summary>
    internal static IEnumerable<string> KnownDisplayIds(DisplayRegistry reg)
    {
        yield return "default";
        foreach (var id in reg.GetKnownDisplayIds())
            if (!string.Equals(id, "default", StringComparison.Ordinal))
                yield return id;
    }

    /// <summary>
    /// Optional long-poll. With a numeric after and a positive waitMs, it calls
    /// State.WaitForChangeAsync with after, the wait clamped to 1..25000 ms (60000 becomes 25000)
    /// and the request's abort token; without them it returns at once. no-store is set either way.
    /// </summary>
    internal static async Task WaitForStateChangeAsync(HttpContext ctx, DisplayRegistry.DisplayContext display)
    {
        ctx.Response.Headers.CacheControl = "no-store";
        if (!long.TryParse(ctx.Request.Query["after"], out var after) ||
            !int.TryParse(ctx.Request.Query["waitMs"], out var waitMilliseconds) ||
            waitMilliseconds <= 0)
            return;
        await display.State.WaitForChangeAsync(after, Math.Clamp(waitMilliseconds, 1, 25_000), ctx.RequestAborted);
    }
    // -------------------------------------------------------------------------
}
